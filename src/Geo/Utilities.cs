/*
 * Provides geocoding text helpers: word-bounded search and removal inside free text, coordinate
 * range checks, address list trimming and house ranking. The wrapped-text methods return true for
 * a hit bounded by string edges, punctuation or whitespace, false for no hit, and null for a hit
 * inside a longer word, which callers step past. FilterHouseList scores houses by how the digit
 * and letter runs of their names match the typed text, and otherwise falls back to houses numbered
 * near the typed number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalveVia.Client.Geo.GooglePlaces;

namespace CalveVia.Client.Geo
{
	public static class Utilities
	{
		/// <summary>
		/// Far outside both valid ranges, so IsLocationValid rejects a position left at these
		/// defaults.
		/// </summary>
		public const double LATITUDE_DEFAULT = -1000d;
		public const double LONGITUDE_DEFAULT = -1000d;

		private const int HOUSE_FILTER_GROUP_COUNT = 10;

		/// <summary>
		/// True only when text consists of the street and the building as whole words plus
		/// separators, e.g. "Oak St, 5" with street "Oak St" and building "5"; a street whose first
		/// occurrence is missing or inside a longer word gives false.
		/// </summary>
		public static bool IsStreetBuildingText(string text, string street, string building)
		{
			if (string.IsNullOrEmpty(text))
				return false;

			bool? result;

			if (!string.IsNullOrEmpty(street))
			{
				result = RemoveWrappedText(text, street, 0, out text, out int index);

				if (result == null || !result.Value)
					return false;
			}

			if (!string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(building))
			{
				result = RemoveWrappedText(text, building, 0, out text, out int index);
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
		/// Only the first occurrence found from startIndex is tested, forward or backward, ignoring
		/// case under the current culture; a negative startIndex means the start or the end of str.
		/// </summary>
		private static bool? containsWrappedText(string str, string text, int startIndex, bool fromBegin, out int resultIndex)
		{
			if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(text))
			{
				resultIndex = startIndex;

				return false;
			}

			if (startIndex < 0)
				startIndex = fromBegin ? 0 : str.Length - 1;

			int index = fromBegin ?
				str.IndexOf(text, startIndex, StringComparison.CurrentCultureIgnoreCase) :
				str.LastIndexOf(text, startIndex, StringComparison.CurrentCultureIgnoreCase);

			if (index < 0)
			{
				resultIndex = startIndex;

				return false;
			}

			// The hit must be bounded on both sides: for str "Lenina 12" and text "Len" the
			// following 'i' fails this, giving null.
			if (index == 0 || char.IsPunctuation(str[index - 1]) || char.IsWhiteSpace(str[index - 1]))
			{
				int textLen = text.Length;
				int textEnd = index + textLen;

				if (textEnd >= str.Length || char.IsPunctuation(str[textEnd]) || char.IsWhiteSpace(str[textEnd]))
				{
					resultIndex = index;

					return true;
				}
			}

			resultIndex = startIndex;

			return null;
		}

		/// <summary>
		/// Removes the first bounded hit at or after startIndex plus the separators next to it;
		/// resultStartIndex is where to search next, one past startIndex on null so that a retry
		/// steps past an embedded hit.
		/// </summary>
		public static bool? RemoveWrappedText(string str, string text, int startIndex, out string resultStr, out int resultStartIndex)
		{
			var result = ContainsWrappedText(str, text, startIndex, out startIndex);

			if (result == null)
			{
				resultStr = str;
				resultStartIndex = startIndex + 1;

				return null;
			}

			if (!result.Value)
			{
				resultStr = str;
				resultStartIndex = startIndex;

				return false;
			}

			str = str.Remove(startIndex, text.Length);

			if (startIndex >= str.Length)
				startIndex = string.IsNullOrEmpty(str) ? 0 : str.Length - 1;

			// Strips separators at the cut, or before it when the hit ended the string: removing
			// "Main" from "Main, 12" leaves "12".
			while (!string.IsNullOrEmpty(str) && (char.IsPunctuation(str[startIndex]) || char.IsWhiteSpace(str[startIndex])))
			{
				str = str.Remove(startIndex, 1);

				if (startIndex >= str.Length)
					startIndex = string.IsNullOrEmpty(str) ? 0 : str.Length - 1;
			}

			resultStr = string.IsNullOrEmpty(str) ? null : str.Trim();
			resultStartIndex = startIndex;

			return true;
		}

		public static string AddressJoin(params string[] args)
		{
			return Client.Utilities.StringJoin(", ", args);
		}

		public static string AddressJoin(IEnumerable<string> args)
		{
			return Client.Utilities.StringJoin(", ", args);
		}

		public static bool IsLocationValid(double? latitude, double? longitude)
		{
			return IsLocationLatitudeValid(latitude) && IsLocationLongitudeValid(longitude);
		}

		public static bool IsLocationLatitudeValid(double? value)
		{
			return value != null && value >= -90 && value <= 90;
		}

		public static bool IsLocationLongitudeValid(double? value)
		{
			return value != null && value >= -180 && value <= 180;
		}

		/// <summary>
		/// Drops items from the chosen end while they are empty or equal to text (case-sensitive,
		/// current culture), stopping at the first other item.
		/// </summary>
		public static void RemoveAmbiguousAddressLines(IList<string> list, string text, bool fromBegin)
		{
			if (string.IsNullOrEmpty(text))
				return;

			while (list.Any())
			{
				string itemText = fromBegin ? list.FirstOrDefault() : list.LastOrDefault();

				if (!string.IsNullOrEmpty(itemText) && !text.Equals(itemText, StringComparison.CurrentCulture))
					break;

				list.RemoveAt(fromBegin ? 0 : list.Count - 1);
			}
		}

		/// <summary>
		/// From the chosen end, removes every bounded occurrence of text in each item; emptied or
		/// empty items are dropped, and the first item with text left is stored back if changed and
		/// ends the walk.
		/// </summary>
		public static void RemoveAmbiguousAddressWords(IList<string> list, string text, bool fromBegin)
		{
			if (string.IsNullOrEmpty(text))
				return;

			while (list.Any())
			{
				string itemText = fromBegin ? list.FirstOrDefault() : list.LastOrDefault();

				if (string.IsNullOrEmpty(itemText))
				{
					list.RemoveAt(fromBegin ? 0 : list.Count - 1);
				}
				else
				{
					bool replaceItem = false;
					bool? removeResult;

					// index carries RemoveWrappedText's next search position; false ends the loop
					// once no occurrence remains.
					for (int index = 0; (removeResult = RemoveWrappedText(itemText, text, index, out itemText, out index)) != false;)
					{
						if (removeResult == true)
						{
							replaceItem = true;

							if (string.IsNullOrEmpty(itemText))
								break;
						}
					}

					if (string.IsNullOrEmpty(itemText))
					{
						list.RemoveAt(fromBegin ? 0 : list.Count - 1);
					}
					else
					{
						if (replaceItem)
							list[fromBegin ? 0 : list.Count - 1] = itemText;

						break;
					}
				}
			}
		}

		/// <summary>
		/// Matches each text part against a copy of the house parts, exactly and then as a prefix,
		/// consuming one house part per match; value sums digitPartValue for each unmatched
		/// digit-led text part while house parts remain.
		/// </summary>
		private static bool compareHouseNamePartLists(IList<string> textPartList, IList<string> housePartList, double textPartValue, double digitPartValue, out double value)
		{
			value = 0;

			if (housePartList == null || !housePartList.Any())
				return false;

			housePartList = housePartList.Select((string part) => part).ToList();

			bool result = false;
			bool anyMatch;

			foreach (string textPart in textPartList)
			{
				if (!housePartList.Any())
					break;

				if (housePartList.Remove(textPart))
				{
					result = true;
					continue;
				}

				anyMatch = false;

				foreach (string houseNamePart in housePartList)
				{
					if (houseNamePart.StartsWith(textPart))
					{
						housePartList.Remove(houseNamePart);

						result = anyMatch = true;

						break;
					}
				}

				if (!anyMatch)
					value += char.IsDigit(textPart[0]) ? digitPartValue : 0;
			}

			return result;
		}

		/// <summary>
		/// Lower-cases text and splits it into digit runs and letter runs; other characters only
		/// end a run, so "12A/3" gives "12", "a", "3". Returns null when no run is found.
		/// </summary>
		private static IList<string> getHouseNamePartList(string text)
		{
			if (string.IsNullOrEmpty(text))
				return null;

			text = text.ToLower();

			IList<string> partList = null;
			bool? isDigit = null;
			bool? prevIsDigit = null;
			IList<char> chars = null;

			foreach (char ch in text)
			{
				isDigit = char.IsDigit(ch) ? true : (char.IsLetter(ch) ? false : (bool?)null);

				if (prevIsDigit != isDigit && prevIsDigit != null && chars != null && chars.Any())
				{
					Client.Utilities.AddListItem(ref partList, new string(chars.ToArray()));
					chars = null;
				}

				if (isDigit != null)
					Client.Utilities.AddListItem(ref chars, ch);

				prevIsDigit = isDigit;
			}

			if (prevIsDigit != null && chars != null && chars.Any())
				Client.Utilities.AddListItem(ref partList, new string(chars.ToArray()));

			return partList;
		}

		private static int? getHouseNameNumber(string name)
		{
			var list = getHouseNamePartList(name);

			return getHouseNameNumber(list);
		}

		/// <summary>
		/// Takes the first digit-led part as the number; none, an int overflow or zero gives null.
		/// </summary>
		private static int? getHouseNameNumber(IEnumerable<string> partList)
		{
			string strNumber = partList?.Where((part) => !string.IsNullOrEmpty(part) && char.IsDigit(part[0]))?.FirstOrDefault();

			return string.IsNullOrEmpty(strNumber) || !int.TryParse(strNumber, out int number) || number <= 0 ? (int?)null : number;
		}

		/// <summary>
		/// Returns houses whose name parts or number match text, lowest score first; otherwise,
		/// unless isExactHouseNumber, about 20 houses numbered around the typed number, or all
		/// houses when text has no number. Returns null for a null list or a failed exact search.
		/// </summary>
		public static IEnumerable<IHouse> FilterHouseList(IEnumerable<IHouse> houseList, string text, bool isExactHouseNumber, int? limitDefault = null)
		{
			if (houseList == null)
				return null;

			IList<string> partList = getHouseNamePartList(text);

			double textPartValue = 0;
			double digitPartValue = 0;

			if (partList != null && partList.Any())
			{
				int numberCount = 0;

				foreach (string part in partList)
				{
					if (char.IsDigit(part[0]))
						numberCount++;
				}

				// For "12a" (one digit part, one letter part) digitPartValue is 2 and
				// textPartValue is 1*2+1 = 3, so a house with no matching part scores 3 and a
				// wrong number adds 30.
				digitPartValue = numberCount + 1;
				textPartValue = (partList.Count() - numberCount) * digitPartValue + numberCount;
			}
			else
				partList = null;

			int? number = getHouseNameNumber(partList);

			if (isExactHouseNumber && number == null)
				return null;

			IList<Tuple<int, IHouse>> numberedHouseList = null;
			IList<Tuple<double, IHouse>> matchedHouseList = null;

			foreach (IHouse house in houseList)
			{
				IList<string> houseNamePartList = getHouseNamePartList(house.Name);

				if (houseNamePartList != null && !houseNamePartList.Any())
					houseNamePartList = null;

				bool isAdd = false;
				double value = 0;

				if (partList != null && compareHouseNamePartLists(partList, houseNamePartList, textPartValue, digitPartValue, out value))
					isAdd = true;
				else
					value = textPartValue;

				int? houseNumber = getHouseNameNumber(houseNamePartList);

				// An equal number alone keeps a house among the matches; otherwise an exact search
				// skips it and a non-exact one adds 10*textPartValue.
				if (houseNumber != null && number != null && houseNumber.Value == number.Value)
					isAdd = true;
				else
				{
					if (isExactHouseNumber)
						continue;

					value += textPartValue * 10;
				}

				if (isAdd)
					Client.Utilities.AddListItem(ref matchedHouseList, Tuple.Create(value, house));

				if (!isExactHouseNumber)
					Client.Utilities.AddListItem(ref numberedHouseList, Tuple.Create(houseNumber == null ? int.MaxValue : houseNumber.Value, house));
			}

			// OrderBy is stable, so equal scores keep input order.
			if (matchedHouseList != null && matchedHouseList.Any())
				return matchedHouseList.OrderBy((houseTuple) => houseTuple.Item1).Select((houseTuple) => houseTuple.Item2);

			if (isExactHouseNumber || numberedHouseList == null || !numberedHouseList.Any())
				return null;

			if (number == null)
				return numberedHouseList.Select((houseTuple) => houseTuple.Item2);

			var lookup = numberedHouseList.ToLookup((houseTuple) => houseTuple.Item1, (houseTuple) => houseTuple.Item2);

			IList<IGrouping<int, IHouse>> greaterHouseList = null;
			IList<IGrouping<int, IHouse>> lesserHouseList = null;
			int nextHouseCount = 0;
			int prevHouseCount = 0;

			// Higher numbers in lookup order: groups go to greaterHouseList while at most 10
			// houses precede them, later ones to lesserHouseList, and the pass stops at 20 houses.
			// Houses without a number are keyed int.MaxValue, so they count as higher.
			foreach (var houseGroup in lookup)
			{
				if (houseGroup.Key <= number.Value)
					continue;

				if (prevHouseCount > HOUSE_FILTER_GROUP_COUNT)
					Client.Utilities.AddListItem(ref lesserHouseList, houseGroup);
				else
					Client.Utilities.AddListItem(ref greaterHouseList, houseGroup);

				prevHouseCount += houseGroup.Count();

				if (prevHouseCount >= 20)
					break;
			}

			if (greaterHouseList != null)
				greaterHouseList = greaterHouseList.Reverse().ToList();

			// Lower numbers, walking back from the typed one, until at least 10 are taken and both
			// passes hold 20; the two reversals make the output run in lookup order.
			foreach (var houseGroup in lookup.Reverse())
			{
				if (houseGroup.Key > number.Value)
					continue;

				Client.Utilities.AddListItem(ref greaterHouseList, houseGroup);
				nextHouseCount += houseGroup.Count();

				if (nextHouseCount >= HOUSE_FILTER_GROUP_COUNT && nextHouseCount + prevHouseCount >= 20)
					break;
			}

			IList<IHouse> result = null;

			if (greaterHouseList != null)
			{
				foreach (var houseGroup in greaterHouseList.Reverse())
				{
					foreach (var house in houseGroup)
						Client.Utilities.AddListItem(ref result, house);
				}
			}

			// Further higher groups are added whole until 20 houses are collected: houses 1 to 30
			// in ascending order with text "15" yield houses 6 to 26.
			if (lesserHouseList != null)
			{
				foreach (var houseGroup in lesserHouseList)
				{
					if (result != null && result.Count() >= 20)
						break;

					foreach (var house in houseGroup)
						Client.Utilities.AddListItem(ref result, house);
				}
			}

			return result;
		}
	}
}
