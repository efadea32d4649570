/*
 * Reorders this object's children by name, ignoring case, and prints each name. Moving each child
 * to the end in sorted order leaves them sorted.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

public class SortChildren : MonoBehaviour
{

    public void SortChildrenClicked()
    {
        var children = new List<KeyValuePair<string, Transform>>();

        foreach (Transform child in transform)
        {
            children.Add(new KeyValuePair<string, Transform>(child.name, child));
        }

        children.Sort((p1, p2) => String.Compare(p1.Key, p2.Key, StringComparison.OrdinalIgnoreCase));

        foreach (var element in children)
        {
            print(element.Key);
            element.Value.SetAsLastSibling();
        }
    }

}
