/*
 * Splits a string with a regex and returns one piece by zero-based index, caching the full result
 * for each input and pattern pair. One lock guards both the table and a queue that holds the same
 * keys in insertion order.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Threading;

public class CSplitter 
{
    private static Hashtable s_cache;
    private static Queue s_queue;
    private const int CACHE_SIZE = 256;

    static CSplitter()
    {
        s_cache = new Hashtable(CACHE_SIZE);
        s_queue = new Queue(CACHE_SIZE);
        CPerfCounters.cacheCreateCounter.Increment();
    }

    public static String Split(String input, Regex regex, int index)
    {
        if (index < 0)
        {
            return null;
        }

        // The input's length in front tells input and pattern apart, so no two pairs share a key.
        string key = input?.Length + ":" + input + regex.ToString();
        String[] splitArray = null;
            
        Monitor.Enter(s_cache);
        try
        {
            if (s_cache.ContainsKey(key))
            {
                CPerfCounters.cacheHitsCounter.Increment();
                splitArray = s_cache[key] as String[];
            }
            else
            {
                CPerfCounters.cacheMissCounter.Increment();
                splitArray = regex.Split(input);
                s_cache.Add(key, splitArray);
                s_queue.Enqueue(key);

                // Eviction is first in, first out, because a hit never moves its key: once 256
                // newer keys arrive, even a busy entry is dropped.
                if (s_queue.Count > CACHE_SIZE)
                {
                    String keyToRemove = s_queue.Dequeue() as String;
                    s_cache.Remove(keyToRemove);
                }
            }
        }
        finally
        {
            Monitor.Exit(s_cache);
        }

        // Cached arrays are read outside the lock because nothing modifies them. For example,
        // "a,b,c" split on "," gives index 1 as "b" and index 3 as null.
        if (index >= splitArray.Length)
        {
            return null;
        }

        return splitArray[index];
    }
} // CSplitter
