/*
 * Cuts a string to at most length characters; shorter strings pass unchanged.
 */
namespace EvnoTia {
	public class StringUtils {
		public static string MaxLength(string input, int length) {
			if (input.Length > length) {
				return input.Substring(0, length);
			}
			else
				return input;
		}
	}
}
