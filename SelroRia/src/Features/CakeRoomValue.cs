/*
 * Declares an empty class with no fields or methods.
 */
using UnityEngine;
namespace SelroRia.Features;




class CakeRoomValue
{
}
