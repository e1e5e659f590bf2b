/*
 * Declares the handler signature for cache events carrying CacheEventArgs.
 */
using DynamicObjects;

namespace DynamicObjects
{
	public delegate void CacheEventDelegate(object sender, CacheEventArgs e);
}
