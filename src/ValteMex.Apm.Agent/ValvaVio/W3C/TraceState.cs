/*
 * The public vendor wrappers fix the key to VALTEMEX_VENDOR_KEY and delegate to private key
 * helpers. UpdateKey removes any existing entry through RemoveKey and then puts the new entry at
 * the front, while AppendKey puts it at the front without removing anything. Both finish with
 * Resize so the header stays within TRACESTATE_MAX_LEN characters. Every vendor value must pass
 * IsValidValue: a 16-character lowercase hex parent id, a '-' and a two-character flag of "00" or
 * "01". Outcomes are reported as a parse result plus an action result rather than as exceptions.
 */
namespace ValvaVio.W3C
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Reads, updates, appends and removes the vendor entry of a W3C trace-context tracestate header
    /// and validates tracestate keys and values.
    /// 
    ///  this is a W3C DEFINED STANDARD 
    ///  https://www.w3.org/TR/trace-context/
    /// </summary>
    public class TraceState
    {
        public const string VALTEMEX_VENDOR_KEY = "sw";
        /// <summary>
        /// 19 is 16 parent-id characters, 1 '-' and 2 flag characters, as in "0123456789abcdef-01".
        /// </summary>
        public const int VALTEMEX_VENDOR_LEN = 19;
        public const int TRACESTATE_MAX_VENDORS = 32;
        public const int TRACESTATE_MAX_LEN = 512;
        /// <summary>
        /// Resize divides the excess length by this value to decide how many trailing entries to
        /// try removing in one bulk pass.
        /// </summary>
        public const int TRACESTATE_REMOVE_VENDOR_LEN = 128;
        public const int TRACESTATE_PARENT_ID_LEN = 16;
        public const int TRACESTATE_MIN_VALUE_LEN = 1;
        public const int TRACESTATE_MAX_VALUE_LEN = 256;
        public const int TRACESTATE_MIN_KEY_LEN = 1;
        public const int TRACESTATE_MAX_KEY_LEN = 256;
        public const string TRACESTATE_LIST_SEPARATOR = ",";
        public const string TRACESTATE_KV_SEPARATOR = "=";
        /// <summary>
        /// IsValidParentId rejects a parent id equal to this constant even though it is lowercase
        /// hex.
        /// </summary>
        public const string TRACESTATE_INVALID_PARENT_ID = "0000000000000000";

        /// <summary>
        /// KeyNotFound, InvalidKey, InvalidValue and KeyFound report lookups and removals. KeyAdded
        /// comes from AppendKey and KeyUpdated from UpdateKey.
        /// </summary>
        public enum EActionResult
        {
            KeyNotFound = 0,
            InvalidKey = 1,
            InvalidValue = 2,
            KeyFound = 3,

            KeyAdded = 4,
            KeyUpdated = 5,
        }

        /// <summary>
        /// IsNullOrEmpty is returned for a null or empty header. Invalid is returned when an entry,
        /// a key or the vendor value fails validation.
        /// </summary>
        public enum EParseResult
        {
            IsNullOrEmpty = 0,
            Invalid = 1,
            Valid = 2
        }

        public struct ParseAndActionResult
        {
            public EParseResult parseResult;
            public EActionResult actionResult;
        }

        /// <summary>
        /// Returns the first 16 characters, which in a valid vendor value are the parent id. Input
        /// shorter than 16 characters makes Substring throw ArgumentOutOfRangeException.
        /// </summary>
        public static string GetTraceStateParentId(string swTraceState)
        {
            if (string.IsNullOrEmpty(swTraceState))
            {
                return string.Empty;
            }
            return swTraceState.Substring(0, TRACESTATE_PARENT_ID_LEN);
        }

        /// <summary>
        /// With forceValidation false, only the vendor entry is located and checked. With true,
        /// every entry of the header is parsed and validated.
        /// </summary>
        public static ParseAndActionResult GetVendor(string traceState, out string vendorValue, bool forceValidation = false)
        {
            return GetValueForKey(traceState, VALTEMEX_VENDOR_KEY, out vendorValue, forceValidation);
        }

        public static ParseAndActionResult RemoveVendor(string traceState, out string removedVendorValue, out string outTraceState)
        {
            return RemoveKey(VALTEMEX_VENDOR_KEY, traceState, out removedVendorValue, out outTraceState);
        }

        public static ParseAndActionResult UpdateVendor(string vendorValue, ref string traceState, out string previousVendorValue)
        {
            return UpdateKey(VALTEMEX_VENDOR_KEY, vendorValue, ref traceState, out previousVendorValue);
        }

        public static EActionResult AppendVendor(string vendorValue, ref string traceState)
        {
            return AppendKey(VALTEMEX_VENDOR_KEY, vendorValue, ref traceState);
        }

        /// <summary>
        /// The value is validated first, so an invalid value returns InvalidValue and leaves
        /// traceState unchanged.
        /// </summary>
        private static ParseAndActionResult UpdateKey(string key, string value, ref string traceState, out string outPreviousValue)
        {
            outPreviousValue = string.Empty;

            if (!IsValidValue(value))
            {
                return new ParseAndActionResult { parseResult = EParseResult.Invalid, actionResult = EActionResult.InvalidValue };
            }

            // An empty header simply becomes the single new entry; it is far below the length
            // limit, so no resize is needed.
            if (string.IsNullOrEmpty(traceState))
            {
                traceState = $"{key}={value}";
                return new ParseAndActionResult { parseResult = EParseResult.Valid, actionResult = EActionResult.KeyUpdated };
            }

            var remainingTraceState = string.Empty;
            // RemoveKey strips every entry with this key. outPreviousValue receives the leftmost
            // match's value, because RemoveKey walks the list from the end.
            var result = RemoveKey(key, traceState, out outPreviousValue, out remainingTraceState);

            // An Invalid parse means an existing entry for this key held a bad value. In that case
            // the whole header is replaced by the new entry alone, and other vendors are dropped.
            if (result.parseResult == EParseResult.Invalid)
            {
                traceState = $"{key}={value}";
            }
            else
            { 
                // Only on KeyFound is the stripped header used. On KeyNotFound the original header
                // is kept and the new entry is prepended to it.
                if(result.actionResult == EActionResult.KeyFound)
                {
                    traceState = remainingTraceState;
                }

                // Removing the only entry leaves an empty string, so no trailing separator is
                // added. Example: "sw=A,ot=x" with value B becomes "sw=B,ot=x".
                if (string.IsNullOrEmpty(traceState))
                {
                    traceState = $"{key}={value}";
                }
                else
                {
                    traceState = $"{key}={value}{TRACESTATE_LIST_SEPARATOR}{traceState}";
                }
            }

            Resize(ref traceState);

            return new ParseAndActionResult { parseResult = EParseResult.Valid, actionResult = EActionResult.KeyUpdated };
        }

        /// <summary>
        /// Unlike UpdateKey, no existing entry with the same key is removed. Prepending to a header
        /// that already has one therefore leaves both entries.
        /// </summary>
        private static EActionResult AppendKey(string key, string value, ref string traceState)
        {
            if (!IsValidValue(value))
            {
                return EActionResult.InvalidValue;
            }

            if (string.IsNullOrEmpty(traceState))
            {
                traceState = $"{key}={value}";
            }
            else
            { 
                traceState = $"{key}={value}{TRACESTATE_LIST_SEPARATOR}{traceState}";
            }

            Resize(ref traceState);
            
            return EActionResult.KeyAdded;
        }

        
        // specification provides the approach of removing entries well beyond(128) the max length(512)
        // For now optimizing to remove entries by 128 chars i.e
        //
        // Assuming that each item has the tracestate max size i.e.
        // sw=XXXXXXXXXXXXXXXX-YY ( 16 + 'sw'(2) + '-'(1) + '='(1) + 'optional 2 digits flags'(2)
        // 16 + 6 = 22, repeating the parent vendor entry a few times will add up to 128 chars & unwind appropriate last entries in one shot
        private static bool Resize(ref string traceState) 
        {
            // Returns false only for an empty header. Otherwise it returns true, whether or not
            // anything was trimmed.
            if (string.IsNullOrEmpty(traceState))
            {
                return false;
            }
            if(traceState.Length <= TRACESTATE_MAX_LEN)
            {
                return true;
            }
            // Integer division: a 700-character header gives (700 - 512) / 128 = 1 bulk removal,
            // while a 600-character header gives 0 and relies only on the loop below.
            var removeItems = (traceState.Length - TRACESTATE_MAX_LEN)/TRACESTATE_REMOVE_VENDOR_LEN;
            if(removeItems > 0)
            {
                RemoveEntryWithLen(removeItems, TRACESTATE_REMOVE_VENDOR_LEN, ref traceState);
            }
            // Entries are dropped from the end one by one until the header fits. The loop stops
            // when no comma is left, so a single oversize entry stays in place.
            while(traceState.Length > TRACESTATE_MAX_LEN)
            {
                if (!RemoveLastEntry(ref traceState)) break;
            }
            return true;
        }

        /// <summary>
        /// Requires vendorValue to already pass IsValidValue, so its last two characters are the
        /// flags. Example: "0123456789abcdef-00" with "01" becomes "0123456789abcdef-01".
        /// </summary>
        public static bool SetVendorFlags(string flags, ref string vendorValue)
        {
            if(!IsValidValue(vendorValue))
            {
                return false;
            }
            if (flags != "00" && flags != "01")
            {
                return false;
            }
            vendorValue = $"{vendorValue.Substring(0, vendorValue.Length - 2)}{flags}";
            return true;
        }

        /// <summary>
        /// A comma at position 0, or no comma at all, returns false and leaves the string
        /// unchanged; otherwise everything from the last comma onward is cut.
        /// </summary>
        private static bool RemoveLastEntry(ref string traceState)
        {
            if (string.IsNullOrEmpty(traceState))
            {
                return false;
            }

            var index = traceState.LastIndexOf(',');
            if (index > 0)
            {
                traceState = traceState.Substring(0, index);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks backward over at most countEntries trailing entries and removes only those longer
        /// than withLength. Shorter entries still use up the count. Example: a count of 1 with a
        /// 20-character last entry removes nothing and returns false.
        /// </summary>
        private static bool RemoveEntryWithLen(int countEntries, int withLength, ref string traceState)
        {
            if (string.IsNullOrEmpty(traceState))
            {
                return false;
            }

            if(countEntries <= 0)
            {
                return false;
            }

            string[] splitTokens = traceState.Split(new char[] { ',' });
            if (splitTokens == null || splitTokens.Length == 0)
            {
                return false;
            }

            var itemRemoved = false;
            var listItems = new List<string>(splitTokens);
            // Iterating from the end keeps splitTokens[i] aligned with listItems, because RemoveAt
            // only shifts items that have already been visited.
            for (int i = listItems.Count-1; i >= 0 && countEntries > 0; i--, countEntries--)
            {
                if(splitTokens[i].Length > withLength)
                {
                    listItems.RemoveAt(i);
                    itemRemoved = true;
                }
            }
            // The header is rebuilt with ',' only when something was removed; otherwise traceState
            // is left exactly as it was.
            if(itemRemoved)
            { 
                traceState = string.Join(",", listItems.ToArray());
            }
            return itemRemoved;
        }

        private static ParseAndActionResult RemoveKey(string removeKey, string traceState, out string outValue, out string outTraceState)
        {
            outValue = string.Empty;
            outTraceState = string.Empty;

            if (string.IsNullOrEmpty(traceState))
            {
                return new ParseAndActionResult { parseResult = EParseResult.IsNullOrEmpty, actionResult = EActionResult.KeyNotFound };
            }

            // A cheap text test skips splitting when the key text is absent. A longer key ending
            // in the same text, such as "xsw=", passes this test, but the exact comparison below
            // still reports KeyNotFound.
            if (!traceState.Contains(removeKey + "="))
            {
                return new ParseAndActionResult { parseResult = EParseResult.Valid, actionResult = EActionResult.KeyNotFound };
            }

            string[] splitTokens = traceState.Split(new char[] { ',' });
            if (splitTokens == null || splitTokens.Length == 0)
            {
                return new ParseAndActionResult { parseResult = EParseResult.Invalid, actionResult = EActionResult.KeyNotFound };
            }

            var itemRemoved = false;
            var listItems = new List<string>(splitTokens);
            // Every matching entry is removed. Walking backward means outValue ends up holding the
            // leftmost match's value.
            for (int i = listItems.Count-1; i >= 0; i--)
            {
                string[] splits = listItems[i].Split(new char[] { '=' });
                // Entries without exactly one '=' are not examined and are kept unchanged in the
                // output.
                if (splits != null && splits.Length == 2)
                {
                    // The comparison is case-sensitive (ignoreCase false) and applies to the
                    // trimmed key.
                    if (string.Compare(splits[0].Trim(), removeKey, false) == 0)
                    {
                        var tempValue = splits[1].Trim();
                        if(!IsValidValue(tempValue))
                        {
                            // The method returns at once with outTraceState still empty. UpdateKey
                            // handles this result by replacing the whole header.
                            return new ParseAndActionResult { parseResult = EParseResult.Invalid, actionResult = EActionResult.InvalidValue };
                        }
                        outValue = tempValue;
                        listItems.RemoveAt(i);
                        itemRemoved = true;
                    }
                }
            }
            if(itemRemoved)
            {
                outTraceState = string.Join(",", listItems.ToArray());
                return new ParseAndActionResult { parseResult = EParseResult.Valid, actionResult = EActionResult.KeyFound };
            }
            return new ParseAndActionResult { parseResult = EParseResult.Valid, actionResult = EActionResult.KeyNotFound };
        }

        // Will return empty string for outValue when Kv is not found
        private static ParseAndActionResult GetValueForKey(string traceState, string searchKey, out string outValue, bool forceValidation)
        {
            // outValue stays empty unless a valid value is found.
            outValue = string.Empty;

            if (string.IsNullOrEmpty(traceState))
            {
                return new ParseAndActionResult { parseResult = EParseResult.IsNullOrEmpty, actionResult = EActionResult.KeyNotFound };
            }
            
            var index = traceState.IndexOf(searchKey + TRACESTATE_KV_SEPARATOR);
            // When the key text is absent and validation is not forced, the method reports
            // KeyNotFound without looking at the rest of the header. When validation is forced,
            // the header is parsed anyway, so malformed input is still reported as Invalid.
            if (index == -1 && !forceValidation)
            {
                return new ParseAndActionResult { parseResult = EParseResult.Valid, actionResult = EActionResult.KeyNotFound };
            }
            // fast path string scan:
            // the value starts right after the search key and its separator and ends
            // at the next ',' or at the end of the string when it is the last entry
            if (!forceValidation)
            {
                // Example: in "ab=1,sw=V,cd=2" the key is at index 5, so the value starts at 5 + 2
                // + 1 = 8. The next ',' is at 9, which gives "V".
                var valueStart = index + searchKey.Length + TRACESTATE_KV_SEPARATOR.Length;

                var nextListStart = traceState.IndexOf(TRACESTATE_LIST_SEPARATOR, valueStart);

                var tempValue = string.Empty;

                if (nextListStart != -1)
                {
                    tempValue = traceState.Substring(valueStart, nextListStart - valueStart).Trim();
                }
                else
                {
                    tempValue = traceState.Substring(valueStart).Trim();
                }
                // validate the resultant
                if (!IsValidValue(tempValue))
                {
                    // assume bogus value we found, parse request as failed.
                    return new ParseAndActionResult { parseResult = EParseResult.Invalid, actionResult = EActionResult.InvalidValue };
                }
                else
                {
                    // Only the fast path ends here; a value that fails IsValidValue returns
                    // Invalid with InvalidValue just above.
                    outValue = tempValue;
                    return new ParseAndActionResult { parseResult = EParseResult.Valid, actionResult = EActionResult.KeyFound };
                }
            }

            string[] splitTokens = traceState.Split(new char[] { ',' });
            if (splitTokens == null || splitTokens.Length == 0)
            {
                return new ParseAndActionResult { parseResult = EParseResult.IsNullOrEmpty, actionResult = EActionResult.KeyNotFound };
            }

            // 4a. validate it has <= 32 elements
            if (splitTokens.Length > TRACESTATE_MAX_VENDORS)
            {
                // A header with more than TRACESTATE_MAX_VENDORS entries is rejected as a whole,
                // even if the key is present.
                return new ParseAndActionResult { parseResult = EParseResult.Invalid, actionResult = EActionResult.KeyNotFound };
            }

            foreach (string s in splitTokens)
            {
                string[] splits = s.Split(new char[] { '=' });
                // Every entry must split into exactly two parts. An empty entry produced by ",,"
                // or an entry with a second '=' makes the whole header Invalid.
                if (splits == null || splits.Length != 2)
                {
                    return new ParseAndActionResult { parseResult = EParseResult.Invalid, actionResult = EActionResult.KeyNotFound };
                }

                string key = splits[0].Trim();
                // Keys are validated in order up to the first match; entries after the match are
                // not checked, because the method returns there.
                if (!IsValidKey(key))
                {
                    return new ParseAndActionResult { parseResult = EParseResult.Invalid, actionResult = EActionResult.InvalidKey };
                }
                // The comparison is case-sensitive and the first matching entry wins.
                if (string.Compare(key, searchKey, false) == 0)
                {
                    var tempValue = splits[1].Trim();
                    if (!IsValidValue(tempValue))
                    {
                        return new ParseAndActionResult { parseResult = EParseResult.Invalid, actionResult = EActionResult.InvalidValue };
                    }

                    outValue = tempValue;
                    return new ParseAndActionResult { parseResult = EParseResult.Valid, actionResult = EActionResult.KeyFound };
                }
            }

            return new ParseAndActionResult { parseResult = EParseResult.Valid, actionResult = EActionResult.KeyNotFound };
        }

        /// <summary>
        /// Only the length (1 to 256) and the first character are checked; the remaining characters
        /// are not examined.
        /// </summary>
        public static bool IsValidKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            // 2. check size doesn't exceed MaxLength Key
            if (key.Length < TRACESTATE_MIN_KEY_LEN || key.Length > TRACESTATE_MAX_KEY_LEN)
            {
                return false;
            }

            //  begin with a lower case letter or a digit
            char c = key[0];
            // char.IsNumber and char.IsLower are Unicode-aware, so non-ASCII digits and lowercase
            // letters also pass.
            if (!char.IsNumber(c) && !char.IsLower(c))
            {
                return false;
            }

            return true;
        }

        // IsValidStringValue
        private static bool IsValidValueHelper(string value)
        {
            // These are the value rules shared by every vendor: a length from 1 to 256, and no '='
            // or ',' so the value cannot break the list syntax.
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            // 2. check size doesn't exceed MaxLength value
            if (value.Length < TRACESTATE_MIN_VALUE_LEN || value.Length > TRACESTATE_MAX_VALUE_LEN)
            {
                return false;
            }

            // 3. value can't contain these characters: '=', ','
            if (value.Contains(TRACESTATE_KV_SEPARATOR) || value.Contains(TRACESTATE_LIST_SEPARATOR))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts both letter cases; an empty string returns true, since the loop never runs.
        /// </summary>
        public static bool IsHexString( string s) {
            foreach(char c in s)
            {
                if((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F'))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Uppercase A to F are rejected; an empty string returns true.
        /// </summary>
        public static bool IsLowerHexString(string s)
        {
            foreach (char c in s)
            {
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                    return false;
            }
            return true;
        }

        public static bool IsValidParentId(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            // Shorter ids pass this check, but IsValidValue only ever passes exactly 16
            // characters, because it fixes the total length and the position of the '-'.
            if (value.Length > TRACESTATE_PARENT_ID_LEN)
            {
                return false;
            }
            if(value == TRACESTATE_INVALID_PARENT_ID)
            {
                return false;
            }

            if(!IsLowerHexString(value))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Example: "0123456789abcdef-01" passes every step, while "0123456789ABCDEF-01" fails only
        /// the lowercase-hex check and "0123456789abcdef-02" fails the flag check.
        /// </summary>
        public static bool IsValidValue(string value)
        {
            // execute the common rules first
            if (!IsValidValueHelper(value))
            {
                return false;
            }
            // specific rules for sw
            if (value.Length != VALTEMEX_VENDOR_LEN)
            {
                return false;
            }

            var traceFlags = value.Substring(value.Length - 2);
            if(traceFlags != "00" && traceFlags != "01")
            {
                return false;
            }
            if (value[TRACESTATE_PARENT_ID_LEN] != '-')
            {
                return false;
            }
            if (!IsValidParentId(value.Substring(0, TRACESTATE_PARENT_ID_LEN)))
            {
                return false;
            }
            return true;
        }
    }
}
