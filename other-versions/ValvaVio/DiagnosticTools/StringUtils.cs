/*
 * Masks the middle of a service key that comes before the first colon, keeping four characters at
 * each end, and appends the rest, colon included, unchanged.
 */
using System;
using System.Text;

namespace ValvaVio.DiagnosticTools
{
	public class StringUtils
	{
		const char SEPARATOR_CHARACTER = ':';
		const char MASK_CHARACTER = '*';
		const int MASK_CHARACTER_COUNT_HEAD = 4;
		const int MASK_CHARACTER_COUNT_TAIL = 4;
		const int NOT_FOUND = -1;

		public static string MaskServiceKey(string value)
		{
			int separatorIndex = value.IndexOf(SEPARATOR_CHARACTER);

			// The token part starts at the colon itself, so re-appending it restores the
			// separator.
			string tokenPart = separatorIndex != NOT_FOUND ? value.Substring (separatorIndex) : null;
			string keyPart = separatorIndex != NOT_FOUND ? value.Substring(0, separatorIndex) : value;

			// Keys of eight characters or fewer stay unmasked; "abcdefghij:tok" becomes
			// "abcd**ghij:tok".
			if (keyPart.Length > (MASK_CHARACTER_COUNT_HEAD + MASK_CHARACTER_COUNT_TAIL)) {
				StringBuilder builder = new StringBuilder();
				for (int i = 0; i < keyPart.Length - (MASK_CHARACTER_COUNT_HEAD + MASK_CHARACTER_COUNT_TAIL); ++i) {
					builder.Append(MASK_CHARACTER);
				}
				keyPart = keyPart.Substring(0, MASK_CHARACTER_COUNT_HEAD) + builder + keyPart.Substring(keyPart.Length - MASK_CHARACTER_COUNT_TAIL);
			}

			if (tokenPart == null) {
				return keyPart;
			}

			return keyPart + tokenPart;
		}
	}
}
