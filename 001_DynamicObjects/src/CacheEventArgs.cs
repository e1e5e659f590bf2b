/*
 * Event payload for the cache hooks, carrying the lookup key, the object or select it stands for,
 * and a Result slot a handler fills on a read or gets filled before a write.
 */
using System;

namespace DynamicObjects
{
  public class CacheEventArgs:EventArgs
  {
    public object ObjectKey
    {
      get { return objectKey; }
    }
    public string ObjectName
    {
      get { return objectName; }
    }
    private ISelect select;
    public ISelect Select
    {
      get { return select; }
    }
    public string CacheKey
    {
      get { return cacheKey; }
    }
    string cacheKey = "";
    string objectName = "";
    string objectKey = "";
    public object Result = null;
    public CacheEventArgs(string cacheKey, ISelect select)
    {
      this.cacheKey = cacheKey;
      this.select = select;
    }
    public CacheEventArgs(string objectName, string objectKey)
    {
      // Object lookups derive their key from both parts, so name "SD05_Order" with key "7" gives
      // "dobjectcache_SD05_Order_7"; the ObjectName and ObjectKey properties stay empty for
      // select-based keys.
      this.cacheKey = string.Format("dobjectcache_{0}_{1}", objectName, objectKey);
      this.objectName = objectName;
      this.objectKey = objectKey;
    }
  }
}
