/*
 * Keeps one ObjectPool per prefab and hands pooled instances out and takes them back. Get and
 * PreloadPool create pools on demand, each on its own child GameObject under a world or UI
 * container. Get records in links which pool each returned instance came from, so Reset and
 * ResetDelayed can return an object by the instance alone. Objects with no recorded pool are
 * destroyed instead. Most public methods do nothing while SceneController reports the application
 * is quitting or reloading.
 */
using UnityEngine;
using System.Collections.Generic;

public class ObjectPoolManager : MonoBehaviour
{
	#region Singleton
	static ObjectPoolManager instance;

	/// <summary>
	/// On first access this creates a GameObject carrying this component, and Init sets the static
	/// field.
	/// </summary>
	public static ObjectPoolManager Instance
	{
		get
		{
			if (instance == null)
			{
				var go = new GameObject();
				var om = go.AddComponent<ObjectPoolManager>();
				om.Init();
			}
			return instance;
		}
	}
	#endregion

	Transform poolContainer;
	Transform uiPoolContainer;

	Dictionary<GameObject, ObjectPool> pools;
	Dictionary<GameObject, ObjectPool> links;

	void Init()
	{
		instance = this;
		pools = new Dictionary<GameObject, ObjectPool>();
		links = new Dictionary<GameObject, ObjectPool>();
		poolContainer = gameObject.transform;
		poolContainer.name = "Pool container";
	}

	public GameObject Get(GameObject prefab)
	{
		if (SceneController.ApplicationQuittingOrReloading) return null;
		if (!pools.ContainsKey(prefab))
		{
			// Pools created by Get start empty and are allowed to grow.
			pools.Add(prefab, NewPool(prefab, 0, true));
		}

		var pooledInstance = pools[prefab].Get();

		if (!links.ContainsKey(pooledInstance))
		{
			links.Add(pooledInstance, pools[prefab]);
		}

		return pooledInstance;
	}

	public void Reset(GameObject pooledInstance)
	{
		if (SceneController.ApplicationQuittingOrReloading) return;
		if (pooledInstance == null) return;

		if (!links.ContainsKey(pooledInstance))
		{
			Destroy(pooledInstance);
			return;
		}

		if (links[pooledInstance] != null)
			links[pooledInstance].Reset(pooledInstance);
	}
	public void ResetDelayed(GameObject pooledInstance, float delay)
	{
		if (SceneController.ApplicationQuittingOrReloading) return;
		if (!links.ContainsKey(pooledInstance))
		{
			Destroy(pooledInstance, delay);
			return;
		}

		links[pooledInstance].ResetDelayed(pooledInstance, delay);
	}

	public void PreloadPool(GameObject prefab, int initialSize, bool allowAutoGrow = false)
	{
		if (SceneController.ApplicationQuittingOrReloading) return;
		// An existing pool is kept unchanged, so a size passed after the first Get or preload of
		// that prefab is ignored.
		if (pools.ContainsKey(prefab)) { return; }

		pools.Add(prefab, NewPool(prefab, initialSize, allowAutoGrow));
	}

	ObjectPool NewPool(GameObject prefab, int initialSize, bool allowAutoGrow)
	{
		if (poolContainer == null)
		{
			poolContainer = new GameObject().transform;
			poolContainer.name = "PoolContainer";
		}

		// The UI container goes under the level editor UI or the common UI depending on the
		// current scene; prefabs with a RectTransform are pooled there, all others under the world
		// container.
		if (uiPoolContainer == null)
		{
			uiPoolContainer = new GameObject().transform;
			if (SceneController.Instance.CurrentScene == Scene.LEVELEDITOR)
			{
				uiPoolContainer.transform.SetParent(LevelEditorUi.Instance.transform, false);
			}
			else
			{
				uiPoolContainer.transform.SetParent(CommonUi.Instance.transform, false);
			}
			
			uiPoolContainer.name = "UiPoolContainer";
		}
		
		var go = new GameObject();
		if (prefab.GetComponent<RectTransform>() == null)
		{
			go.transform.SetParent(poolContainer, false);
		}
		else
		{
			go.transform.SetParent(uiPoolContainer, false);
		}
		
		go.name = "Pool (" + prefab.name + ")";

		var pool = go.AddComponent<ObjectPool>();
		pool.Init(prefab, initialSize, allowAutoGrow);

		return pool;
	}

	void OnDestroy()
	{
		if (SceneController.ApplicationQuittingOrReloading) return;
		instance = null;

		if (pools == null) return;

		foreach (var pool in pools.Values)
		{
			pool.Clear();
			Destroy(pool.gameObject);
		}

		pools = null;
		links = null;
	}

	void OnApplicationQuit()
	{
		if (pools == null) return;

		foreach (var pool in pools.Values)
		{
			pool.Clear();
			Destroy(pool.gameObject);
		}

		pools = null;
		links = null;
	}

	public void ResetAllChildren(Transform parent)
	{
		var childObjects = new List<GameObject>();
		// Children are copied to a list first because Reset can move or destroy them, which would
		// change the child list while the loop is walking it.
		foreach (Transform child in parent)
		{
			childObjects.Add(child.gameObject);
		}

		foreach (var child in childObjects)
		{
			Reset(child);
		}
	}
}
