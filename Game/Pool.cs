using System;
using System.Collections.Generic;

/// <summary>
/// Reuses items made by a factory. Items holds every item ever made; freeing one only marks it
/// for reuse, so callers may free items while iterating Items. Clear destroys them all.
/// </summary>
public class Pool<T>
{
	private readonly Func<T> create;
	private readonly Action<T> destroy;
	private readonly List<T> items = new List<T>();
	private readonly List<T> freeItems = new List<T>();

	public Pool(Func<T> create, Action<T> destroy)
	{
		this.create = create;
		this.destroy = destroy;
	}

	public List<T> Items
	{
		get { return items; }
	}

	public T GetFreeItem()
	{
		if (freeItems.Count > 0)
		{
			T item = freeItems[freeItems.Count - 1];
			freeItems.RemoveAt(freeItems.Count - 1);
			return item;
		}
		T newItem = create();
		items.Add(newItem);
		return newItem;
	}

	public void FlagFreeItem(T item)
	{
		if (!freeItems.Contains(item))
			freeItems.Add(item);
	}

	public void Clear()
	{
		foreach (T item in items)
			destroy(item);
		items.Clear();
		freeItems.Clear();
	}
}
