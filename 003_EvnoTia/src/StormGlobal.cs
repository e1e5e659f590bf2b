/*
 * Declares StormGlobal, a public class that holds no members.
 */
using DynamicObjects;

namespace EvnoTia {
	public class StormGlobal {

	}
}
