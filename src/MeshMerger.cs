/*
 * Merges the enabled child meshes under this object into one mesh per shared material, each drawn
 * by one renderer under a child named "Merged", and turns off the renderers it used. Merge first
 * removes the result of an earlier run; because the renderers merged then stay disabled, a second
 * Merge only picks up renderers that are still enabled.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Combines the meshes below this object into one mesh per material, held by a child named
/// "Merged", and switches the source renderers off. A new Merge replaces the previous result.
/// </summary>
public class MeshMerger : MonoBehaviour
{
    const string MergedName = "Merged";

    public void Merge()
    {
        Transform previous = transform.Find(MergedName);
        if (previous != null)
        {
            // DestroyImmediate is needed here: with a deferred Destroy, the old merged parts would
            // still be found below and merged again.
            DestroyImmediate(previous.gameObject);
        }

        var parts = new Dictionary<Material, List<CombineInstance>>();
        Matrix4x4 toLocal = transform.worldToLocalMatrix;
        foreach (MeshFilter filter in GetComponentsInChildren<MeshFilter>())
        {
            MeshRenderer meshRenderer = filter.GetComponent<MeshRenderer>();
            // Children without a renderer, mesh or material, and disabled renderers, are skipped
            // and left as they are.
            if (meshRenderer == null || !meshRenderer.enabled || filter.sharedMesh == null || meshRenderer.sharedMaterial == null)
            {
                continue;
            }
            if (!parts.ContainsKey(meshRenderer.sharedMaterial))
            {
                parts.Add(meshRenderer.sharedMaterial, new List<CombineInstance>());
            }
            // World matrix followed by this object's inverse gives the child's pose relative to
            // this object, so the merged parts, which sit at identity under it, draw where the
            // sources were.
            parts[meshRenderer.sharedMaterial].Add(new CombineInstance { mesh = filter.sharedMesh, transform = toLocal * filter.transform.localToWorldMatrix });
            meshRenderer.enabled = false;
        }

        var merged = new GameObject(MergedName);
        merged.transform.SetParent(transform, false);
        foreach (var part in parts)
        {
            var partObject = new GameObject(part.Key.name, typeof(MeshFilter), typeof(MeshRenderer));
            partObject.transform.SetParent(merged.transform, false);
            var mesh = new Mesh();
            // Each material's meshes become a single submesh, with the matrices above applied.
            mesh.CombineMeshes(part.Value.ToArray(), true, true);
            partObject.GetComponent<MeshFilter>().sharedMesh = mesh;
            partObject.GetComponent<MeshRenderer>().sharedMaterial = part.Key;
        }
    }
}
