/*
 * When a weather container is disabled, it gathers every WeatherObject in the scene whose name
 * matches its own and removes them. Spawned network objects are despawned when this instance is
 * the server; anything else is destroyed locally. The list is cleared afterwards, so each later
 * disable starts again from the scene search.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class WeatherObject : MonoBehaviour
    {
        public string WeatherName;
        public WeatherObjectContainer WeatherObjectContainer;

    }

    internal class WeatherObjectContainer : NetworkBehaviour
    {
        public List<WeatherObject> WeatherObjects;
        public string WeatherName;

        public void FindObjectsInScene()
        {
            // Unsorted search of active objects; matches are appended, so entries already in the
            // list stay.
            WeatherObject[] allSceneObjects = UnityEngine.Object.FindObjectsByType<WeatherObject>(FindObjectsSortMode.None);
            foreach (WeatherObject sceneObject in allSceneObjects)
            {
                if (WeatherName == sceneObject.WeatherName)
                {
                    WeatherObjects.Add(sceneObject);
                }
            }
        }

        void Update()
        {
            
        }

        void OnDisable()
        {
            FindObjectsInScene();
            if (WeatherObjects == null || WeatherObjects.Count == 0) return;
            DestroyObjects();
        }

        void DestroyObjects()
        {
            foreach (WeatherObject weatherObject in WeatherObjects)
            {
                NetworkObject networkObject = null;
                // Unity's overloaded null check skips objects that were already destroyed.
                if (weatherObject.gameObject == null)
                {
                    continue;
                }
                if (weatherObject.GetComponent<NetworkObject>() != null)
                {
                    networkObject = weatherObject.GetComponent<NetworkObject>();
                }
                if (NetworkManager.Singleton != null && networkObject != null && networkObject.IsSpawned && IsServer)
                {
                    // Passing true also destroys the GameObject on all peers along with despawning
                    // it.
                    networkObject.Despawn(true);
                }
                else
                {
                    GameObject.Destroy(weatherObject.gameObject);
                }
            }
            WeatherObjects.Clear();
        }
    }
}
