/*
 * Provides address text helpers: finding and removing whole-word ("wrapped") matches, trimming
 * repeated lines or words, joining parts with ", ", range checks on coordinates, and ranking
 * houses against typed text. The wrapped-text search underlies IsStreetBuildingText and both
 * removal helpers. House filtering splits names into digit and letter runs, scores matches by
 * their parts and their leading number, and, when nothing matches, falls back to a window of
 * houses whose numbers lie around the typed number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Locations;
using Xamarin.Forms.Maps;
using CalveVia.Online;

namespace CalveVia.Online.Geo
{
    public static class Utilities
    {
        /// <summary>
        /// -1000 lies outside both valid coordinate ranges, so this default always fails
        /// IsLocationValid.
        /// </summary>
        public const double LATITUDE_DEFAULT = -1000;

        public const double LONGITUDE_DEFAULT = -1000;

        /// <summary>
        /// Serves both as the score multiplier for a number mismatch and as the group size used by
        /// the fallback window in FilterHouseList.
        /// </summary>
        private const int HOUSE_FILTER_GROUP_COUNT = 10;

        /// <summary>
        /// The street, when given, must occur as a whole word, and the building is then removed if
        /// present; the result is true only if nothing is left. Example: text "Main St, 5", street
        /// "Main St", building "5" leaves "5" and then nothing, so the result is true.
        /// </summary>
        public static bool IsStreetBuildingText(string text, string street, string building)
        {
            int index;

            if (string.IsNullOrEmpty(text))
                return false;

            if (!string.IsNullOrEmpty(street))
            {
                bool? result = RemoveWrappedText(text, street, 0, out text, out index);

                if (!result.HasValue || !result.Value)
                    return false;
            }

            if (!string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(building))
            {
                bool? result = RemoveWrappedText(text, building, 0, out text, out index);
            }

            return string.IsNullOrEmpty(text);
        }

        public static bool? ContainsWrappedText(string str, string text, int startIndex, out int resultIndex)
        {
            return containsWrappedText(str, text, startIndex, true, out resultIndex);
        }

        public static bool? ContainsLastWrappedText(string str, string text, int startIndex, out int resultIndex)
        {
            return containsWrappedText(str, text, startIndex, false, out resultIndex);
        }

        /// <summary>
        /// Returns true with resultIndex at the match when the first (or last) occurrence is
        /// bounded by the string ends, punctuation or whitespace; false for empty input or no
        /// occurrence; null when that occurrence sits inside a longer word. Example: in "Lenina
        /// 10", "10" gives true at 7, while "1" gives null because '0' follows it.
        /// </summary>
        private static bool? containsWrappedText(string str, string text, int startIndex, bool fromBegin, out int resultIndex)
        {
            if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(text)) {
                resultIndex = startIndex;
                return false;
            }

            // A negative start index means search the whole string: from the start going forward,
            // or from the last character going backward.
            if (startIndex < 0)
                startIndex = fromBegin ? 0 : str.Length - 1;

            int index = fromBegin ? str.IndexOf(text, startIndex, StringComparison.CurrentCultureIgnoreCase)
                                  : str.LastIndexOf(text, startIndex, StringComparison.CurrentCultureIgnoreCase);

            if (index < 0) {
                resultIndex = startIndex;
                return false;
            }

            if (index == 0 || char.IsPunctuation(str[index - 1]) || char.IsWhiteSpace(str[index - 1]))
            {
                int length = text.Length;
                int lastIndex = index + length;

                if (lastIndex >= str.Length || char.IsPunctuation(str[lastIndex]) || char.IsWhiteSpace(str[lastIndex])) {
                    resultIndex = index;
                    return true;
                }
            }

            resultIndex = startIndex;
            return null;
        }

        /// <summary>
        /// Удаляет первое вхождение слова в строку начиная с startIndex
        /// и всю пунктуацию и пробелы, которые идут сразу за этим словом
        /// </summary>
        public static bool? RemoveWrappedText(string str, string text, int startIndex, out string resultStr, out int resultStartIndex)
        {
            // On a partial-word match the returned start index is one past the search start, so a
            // caller's loop can retry beyond it.
            bool? result = ContainsWrappedText(str, text, startIndex, out startIndex);

            if (!result.HasValue) {
                resultStr = str;
                resultStartIndex = startIndex + 1;
                return null;
            }

            if (!result.Value) {
                resultStr = str;
                resultStartIndex = startIndex;
                return false;
            }

            str = str.Remove(startIndex, text.Length);

            // If the match was at the end, the index moves to the last character, so the
            // punctuation before the match is stripped instead. Example: removing "5" from
            // "Street, 5" strips the trailing space and comma and leaves "Street".
            if (startIndex >= str.Length)
                startIndex = string.IsNullOrEmpty(str) ? 0 : str.Length - 1;

            while (!string.IsNullOrEmpty(str) && (char.IsPunctuation(str[startIndex]) || char.IsWhiteSpace(str[startIndex]))) {
                str = str.Remove(startIndex, 1);

                if (startIndex >= str.Length)
                    startIndex = string.IsNullOrEmpty(str) ? 0 : str.Length - 1;
            }

            // An empty result is returned as null rather than an empty string.
            resultStr = string.IsNullOrEmpty(str) ? null : str.Trim();
            resultStartIndex = startIndex;
            return true;
        }

        public static string AddressJoin(params string[] args)
        {
            return Online.Utilities.StringJoin(", ", args);
        }

        public static string AddressJoin(IEnumerable<string> args)
        {
            return Online.Utilities.StringJoin(", ", args);
        }

        /// <summary>
        /// A null coordinate fails the lifted comparisons and counts as invalid.
        /// </summary>
        public static bool IsLocationValid(double? latitude, double? longitude)
        {
            return IsLocationLatitudeValid(latitude) && IsLocationLongitudeValid(longitude);
        }

        public static bool IsLocationLatitudeValid(double? value)
        {
            return value >= -90 && value <= 90;
        }

        public static bool IsLocationLongitudeValid(double? value)
        {
            return value >= -180 && value <= 180;
        }

        /// <summary>
        /// Pops empty lines and lines exactly equal to text (culture-sensitive, case-sensitive)
        /// from the chosen end, and stops at the first other line.
        /// </summary>
        public static void RemoveAmbiguousAddressLines(IList<string> list, string text, bool fromBegin)
        {
            if (string.IsNullOrEmpty(text))
                return;

            while (list.Any()) {
                string line = fromBegin ? list.FirstOrDefault() : list.LastOrDefault();

                if (!string.IsNullOrEmpty(line) && !text.Equals(line, StringComparison.CurrentCulture))
                    break;

                list.RemoveAt(fromBegin ? 0 : list.Count - 1);
            }
        }

        /// <summary>
        /// Проезд Халтурина
        /// Торгов20
        /// </summary>
        public static void RemoveAmbiguousAddressWords(IList<string> list, string text, bool fromBegin)
        {
            if (string.IsNullOrEmpty(text))
                return;

            // Empty words at the chosen end are dropped. A word emptied by removing text is also
            // dropped and the next word is examined; a word that was only shortened is replaced
            // and ends the loop.
            while (list.Any())
            {
                string word = fromBegin ? list.FirstOrDefault() : list.LastOrDefault();
                string str = word;

                if (string.IsNullOrEmpty(word)) {
                    list.RemoveAt(fromBegin ? 0 : list.Count - 1);
                    continue;
                }

                bool isRemoved = false;
                int index = 0;

                while (true) {
                    // A true result removes one occurrence and retries from the same index, null
                    // skips one character past a partial match, and false ends the loop. Example:
                    // "Main, Main St" with "Main" becomes "Main St" and then "St".
                    bool? result = RemoveWrappedText(str, text, index, out str, out index);

                    if (!result.HasValue || result.Value) {
                        if (result.HasValue) {
                            isRemoved = true;

                            if (string.IsNullOrEmpty(str))
                                break;
                        }
                    }
                    else {
                        break;
                    }
                }

                if (string.IsNullOrEmpty(str)) {
                    list.RemoveAt(fromBegin ? 0 : list.Count - 1);
                }
                else if (isRemoved) {
                    list[fromBegin ? 0 : list.Count - 1] = str;
                    break;
                }
                else {
                    break;
                }
            }
        }

        /// <summary>
        /// Each text part uses up an equal house part, or else the first house part that starts
        /// with it. Every unmatched digit part adds digitPartValue to the penalty, and the return
        /// value is true if any part matched. Text parts left over once the house parts run out add
        /// no penalty.
        /// </summary>
        private static bool compareHouseNamePartLists(IList<string> textPartList, IList<string> housePartList, double textPartValue, double digitPartValue, out double value)
        {
            value = 0;

            if (housePartList == null || !housePartList.Any())
                return false;

            // Copies the list so that removing matched parts leaves the caller's list untouched.
            housePartList = housePartList.Select(part => part).ToList();

            bool result = false;

            foreach (string textPart in textPartList)
            {
                if (!housePartList.Any())
                    break;

                if (housePartList.Remove(textPart)) {
                    result = true;
                    continue;
                }

                bool found = false;

                foreach (string housePart in housePartList) {
                    if (housePart.StartsWith(textPart)) {
                        housePartList.Remove(housePart);

                        result = found = true;
                        break;
                    }
                }

                if (!found)
                    value += char.IsDigit(textPart[0]) ? digitPartValue : 0;
            }

            return result;
        }

        /// <summary>
        /// Lowercases the text and splits it into maximal runs of digits or letters; other
        /// characters only separate runs and are dropped, so "12b/3" gives "12", "b", "3".
        /// </summary>
        private static IList<string> getHouseNamePartList(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            text = text.ToLower();

            IList<string> result = null;
            bool? isCurrentDigit = null, isPrevDigit = null;
            IList<char> chars = null;

            foreach (char c in text)
            {
                isCurrentDigit = char.IsDigit(c) ? true : char.IsLetter(c) ? (bool?)false : null;

                // A run ends when the character class changes, and runs of separators are never
                // stored.
                if (isCurrentDigit != isPrevDigit)
                {
                    if (isPrevDigit != null && chars != null && chars.Any())
                    {
                        Online.Utilities.AddListItem(ref result, new string(chars.ToArray()), false);

                        chars = null;
                    }
                }

                if (isCurrentDigit != null)
                    Online.Utilities.AddListItem(ref chars, c, false);

                isPrevDigit = isCurrentDigit;
            }

            if (isPrevDigit != null && chars != null && chars.Any())
            {
                Online.Utilities.AddListItem(ref result, new string(chars.ToArray()), false);
            }

            return result;
        }

        private static int? getHouseNameNumber(string name)
        {
            return getHouseNameNumber(getHouseNamePartList(name));
        }

        /// <summary>
        /// Uses the first part that starts with a digit; it yields null if there is no such part,
        /// if the value is not positive or if it does not fit in an int.
        /// </summary>
        private static int? getHouseNameNumber(IEnumerable<string> partList)
        {
            string str = partList?.Where(part => !string.IsNullOrEmpty(part) && char.IsDigit(part[0]))?.FirstOrDefault();

            return !string.IsNullOrEmpty(str) && int.TryParse(str, out int number) && number > 0 ? (int?)number : null;
        }

        /// <summary>
        /// Scores are penalties sorted in ascending order. For text "12b", digitPartValue is 2 and
        /// textPartValue is 3. House "12b" scores 0. House "125" matches "12" by prefix, but its
        /// number differs, so it scores 0+30. House "3b" misses "12" (+2), matches "b" and gets +30
        /// for its number, so it scores 32. If no house is found, exact mode returns null, text
        /// without a number returns all houses in their input order, and other text falls back to a
        /// window of houses around the number.
        /// </summary>
        public static IEnumerable<IHouse> FilterHouseList(IEnumerable<IHouse> houseList, string text, bool isExactHouseNumber, int? limitDefault = default)
        {
            if (houseList == null)
                return null;

            IList<string> textList = getHouseNamePartList(text);

            double textPartValue = 0;
            double digitPartValue = 0;

            if (textList != null) {
                if (textList.Any()) {
                    int digitCount = 0;

                    foreach (string textNumber in textList) {
                        if (char.IsDigit(textNumber[0]))
                            digitCount++;
                    }

                    digitPartValue = digitCount + 1;
                    textPartValue = (textList.Count() - digitCount) * digitPartValue + digitCount;
                }
                else {
                    textList = null;
                }
            }

            int? textDigitNumber = getHouseNameNumber(textList);

            // Exact mode needs a positive number in the text and drops every house whose number
            // differs from it.
            if (isExactHouseNumber && !textDigitNumber.HasValue)
                return null;

            IList<Tuple<double, IHouse>> resultDList = null;
            IList<Tuple<int, IHouse>> resultNList = null;

            foreach (IHouse house in houseList)
            {
                IList<string> housePartList = getHouseNamePartList(house.Name);

                if (housePartList != null && !housePartList.Any())
                    housePartList = null;

                bool isFound = false;
                double value;

                if (textList != null && compareHouseNamePartLists(textList, housePartList, textPartValue, digitPartValue, out value))
                    isFound = true;
                else
                    value = textPartValue;

                int? houseDigitNumber = getHouseNameNumber(housePartList);

                if (houseDigitNumber.HasValue && textDigitNumber.HasValue && houseDigitNumber.Value == textDigitNumber.Value)
                    isFound = true;
                else if (isExactHouseNumber)
                    continue;
                else
                    value += textPartValue * HOUSE_FILTER_GROUP_COUNT;

                if (isFound)
                    Online.Utilities.AddListItem(ref resultDList, Tuple.Create(value, house), false);

                // Houses without a number are keyed Int32.MaxValue for the fallback window.
                if (!isExactHouseNumber)
                    Online.Utilities.AddListItem(ref resultNList, Tuple.Create(houseDigitNumber.HasValue ? houseDigitNumber.Value : Int32.MaxValue, house), false);
            }

            if (resultDList != null && resultDList.Any())
                return resultDList.OrderBy(houseTuple => houseTuple.Item1).Select(houseTuple => houseTuple.Item2);

            if (isExactHouseNumber || resultNList == null || !resultNList.Any())
                return null;

            if (!textDigitNumber.HasValue)
                return resultNList.Select(houseTuple => houseTuple.Item2);

            ILookup<int, IHouse> houseLookup = resultNList.ToLookup(houseTuple => houseTuple.Item1, houseTuple => houseTuple.Item2);

            IList<IGrouping<int, IHouse>> group1 = null;
            IList<IGrouping<int, IHouse>> group2 = null;

            int count1 = 0;
            int count2 = 0;

            // Groups numbered above the text number are taken in lookup order. The first ones,
            // taken while fewer than about HOUSE_FILTER_GROUP_COUNT houses have been counted, go
            // to group1 and the later ones to group2, and the scan stops once 20 houses are
            // counted.
            foreach (IGrouping<int, IHouse> item in houseLookup)
            {
                if (item.Key > textDigitNumber)
                {
                    if (count2 > HOUSE_FILTER_GROUP_COUNT)
                        Online.Utilities.AddListItem(ref group2, item, false);
                    else
                        Online.Utilities.AddListItem(ref group1, item, false);

                    count2 += item.Count();

                    if (count2 >= 20)
                        break;
                }
            }

            if (group1 != null)
                group1 = group1.Reverse().ToList();

            // Groups at or below the number are taken walking backward and are appended until at
            // least HOUSE_FILTER_GROUP_COUNT are taken and the total reaches 20; reversing group1
            // afterward restores forward order, placing the lower groups before the near higher
            // ones.
            foreach (IGrouping<int, IHouse> item in houseLookup.Reverse())
            {
                if (item.Key <= textDigitNumber)
                {
                    Online.Utilities.AddListItem(ref group1, item, false);

                    count1 += item.Count();

                    if (count1 >= HOUSE_FILTER_GROUP_COUNT && count1 + count2 >= 20)
                        break;
                }
            }

            IList<IHouse> resultList = null;

            if (group1 != null) {
                // Example: houses 1–31 without 15, in ascending order, text "15": group1 gives
                // 5–14 and then 16–26 (21 houses), so the group2 houses 27–31 are skipped by the
                // limit of 20 below.
                foreach (IGrouping<int, IHouse> item in group1.Reverse())
                {
                    foreach (IHouse house in item)
                        Online.Utilities.AddListItem(ref resultList, house, false);
                }
            }

            if (group2 != null) {
                foreach (IGrouping<int, IHouse> item in group2)
                {
                    if (resultList != null && resultList.Count() >= 20)
                        break;

                    foreach (IHouse house in item)
                        Online.Utilities.AddListItem(ref resultList, house, false);
                }
            }

            return resultList;
        }
    }
}
