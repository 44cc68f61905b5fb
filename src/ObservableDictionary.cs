/*
 * Dictionary whose Add, when called through this type, tells bound views to reread every entry.
 */
using System.Collections.Generic;
using System.Collections.Specialized;

namespace NorbeVo
{
	/// <summary>
	/// Dictionary that tells bound views when its entries change
	/// </summary>
	public class ObservableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, INotifyCollectionChanged
	{
		public event NotifyCollectionChangedEventHandler CollectionChanged;

		public ObservableDictionary(IDictionary<TKey, TValue> dictionary) : base(dictionary)
		{ }

		public new void Add(TKey key, TValue value)
		{
			base.Add(key, value);
			// Reset rather than Add, so listeners rebuild from the whole dictionary; a call made
			// through a Dictionary or IDictionary reference reaches the base Add and raises
			// nothing.
			CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}
	}
}
