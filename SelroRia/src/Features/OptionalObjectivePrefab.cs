/*
 * Forwards objective completion and un-completion, tagged with ObjectiveName, to an
 * OptionalObjectiveController, which it finds in the scene and joins through that controller's
 * Prefabs list.
 */
using System.Collections;
using UnityEngine;
using SelroRia.Features;

namespace SelroRia.Features;

public class OptionalObjectivePrefab : MonoBehaviour
{
    public string ObjectiveName;

    public OptionalObjectiveController Controller;

    public bool EnableObject;

    private void Awake()
    {
        StartCoroutine(FindControllerCoroutine());
    }

    public void ObjectiveCompleted()
    {
        Controller?.ReceiveObjectiveCompletion(ObjectiveName);
    }

    public void ObjectiveCompletedHostOnly()
    {
        Controller?.ReceiveObjectiveCompletionHostOnly(ObjectiveName);
    }

    public void ObjectiveUnCompleted()
    {
        Controller?.ReceiveObjectiveUnCompletion(ObjectiveName);
    }

    IEnumerator FindControllerCoroutine()
    {
        // Calls made during the first five seconds find Controller null and are dropped. If the
        // search finds nothing, the object destroys itself three seconds later.
        yield return new WaitForSeconds(5);

        Controller = FindObjectOfType<OptionalObjectiveController>();

        Controller?.Prefabs.Add(this);

        yield return new WaitForSeconds(3);

        if (Controller == null)
        {
            Destroy(gameObject);
        }

        yield return null;
    }
}
