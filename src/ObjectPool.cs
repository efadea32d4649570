/*
 * Keeps reusable instances of one prefab: idle ones in a stack, so the last one returned is handed
 * out first, and handed-out ones in a list in order of handout. Get takes an idle instance, or
 * else creates one, or, when growth is off and some are in use, takes back the longest-held
 * instance. That instance stays active and is not reparented. Reset returns an instance to idle.
 * Clear destroys idle ones only and stops tracking the rest.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Instances of one prefab, made by ObjectPoolManager. Idle instances wait inactive under this
/// object; a pool that may not grow hands out its oldest instance again once all are in use.
/// </summary>
public class ObjectPool : MonoBehaviour
{
    GameObject prefab;
    bool allowAutoGrow;
    readonly Stack<GameObject> idle = new Stack<GameObject>();
    readonly List<GameObject> inUse = new List<GameObject>();

    public void Init(GameObject prefabIn, int initialSize, bool allowAutoGrowIn)
    {
        prefab = prefabIn;
        allowAutoGrow = allowAutoGrowIn;
        for (int i = 0; i < initialSize; i++)
        {
            GameObject go = Instantiate(prefab);
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            idle.Push(go);
        }
    }

    public GameObject Get()
    {
        GameObject go = null;
        // Instances destroyed from outside are skipped.
        while (go == null && idle.Count > 0)
        {
            go = idle.Pop();
        }
        if (go == null)
        {
            // Destroyed in-use entries are dropped first. A pool that is not allowed to grow still
            // creates an instance when none are in use, so initialSize 0 with growth off yields
            // one.
            inUse.RemoveAll(g => g == null);
            if (allowAutoGrow || inUse.Count == 0)
            {
                go = Instantiate(prefab);
            }
            else
            {
                go = inUse[0];
                inUse.RemoveAt(0);
            }
        }
        go.SetActive(true);
        inUse.Add(go);
        return go;
    }

    public void Reset(GameObject go)
    {
        // Returning an instance twice is ignored. An object this pool never made is also accepted
        // and kept.
        if (go == null || idle.Contains(go))
        {
            return;
        }
        inUse.Remove(go);
        go.SetActive(false);
        go.transform.SetParent(transform, false);
        idle.Push(go);
    }

    public void ResetDelayed(GameObject go, float delay)
    {
        StartCoroutine(ResetAfter(go, delay));
    }

    IEnumerator ResetAfter(GameObject go, float delay)
    {
        yield return new WaitForSeconds(delay);
        Reset(go);
    }

    /// <summary>
    /// Instances still in use are not destroyed; a later Reset puts them back in the idle stack.
    /// </summary>
    public void Clear()
    {
        foreach (GameObject go in idle)
        {
            if (go != null)
            {
                Destroy(go);
            }
        }
        idle.Clear();
        inUse.Clear();
    }
}
