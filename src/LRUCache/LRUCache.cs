/*
 * A fixed-capacity least-recently-used cache. A dictionary maps each key to its node in a linked
 * list ordered from least recently used at the head to most recently used at the tail. get moves a
 * hit to the tail. add replaces any entry for the key and evicts the head when full. Both methods
 * are synchronized on the instance.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LRUCache {
public class LRUCache<K,V> {
  private int capacity;
  private Dictionary<K, LinkedListNode<LRUCacheItem<K,V>>> cacheMap = new Dictionary<K, LinkedListNode<LRUCacheItem<K, V>>>();
  private LinkedList<LRUCacheItem<K, V>> lruList = new LinkedList<LRUCacheItem<K, V>>();

  public LRUCache(int capacity) {
    this.capacity = capacity;
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public V get(K key) {
    LinkedListNode<LRUCacheItem<K,V>> node;
    // The map lookup avoids scanning the list, and moving the node to the tail marks it as most
    // recently used.
    if (cacheMap.TryGetValue(key, out node)) {
      V value = node.Value.value;
      lruList.Remove(node);
      lruList.AddLast(node);
      return value;
    }
    // A miss returns default(V), which callers cannot tell apart from a stored default value.
    return default(V);
  }

  [MethodImpl(MethodImplOptions.Synchronized)]
  public void add(K key, V val)
  {
    LinkedListNode<LRUCacheItem<K,V>> existing;
    if (cacheMap.TryGetValue(key, out existing)) {
      lruList.Remove(existing);
      cacheMap.Remove(key);
    }

    // For example, with capacity 2: add a, add b, get a, add c. b is evicted, because get moved a
    // behind it.
    if (cacheMap.Count >= capacity) {
      RemoveFirst();
    }

    LRUCacheItem<K,V> cacheItem = new LRUCacheItem<K,V>(key, val);
    LinkedListNode<LRUCacheItem<K,V>> node = new LinkedListNode<LRUCacheItem<K,V>>(cacheItem);
    // An existing entry for this key was removed above, so the key is new to the map here.
    cacheMap.Add(key, node);
    lruList.AddLast(node);
  }

  private void RemoveFirst() {
    // Remove from LRUList
    LinkedListNode<LRUCacheItem<K, V>> node = lruList.First;
    // The head is the least recently used entry, and its key is needed to remove it from the map
    // as well.
    lruList.RemoveFirst();

    // Remove from cache
    cacheMap.Remove(node.Value.key);
  }
}

class LRUCacheItem<K,V> {
  public LRUCacheItem(K k, V v) {
    key = k;
    value = v;
  }
  public K key;
  public V value;
}
}
