/*
 * Holds one static string-to-int map, which is null until assigned.
 */
using System.Collections.Generic;

class LocalizedStringIndex
{
	internal static Dictionary<string, int> Indices;
}
