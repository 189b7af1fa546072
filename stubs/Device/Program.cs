// The stand-in phone's console: `Device [--script FILE] [--set NAME=VALUE]... [--data DIR]`, then one command a line
// (from the script or stdin): screen, tap ID, type ID TEXT (also a day yyyy-MM-dd into a date picker, HH:mm into the clock), item ID N, swipe ID N [left|right], drag ID FROM TO, scroll ID,
// menu ID, drawer, back, map LAT LNG, location LAT LNG, js NAME ARGS, go URL, wait SECONDS, quit. After each it prints the screen.
// An ID may be a path, layoutName/text2; a number in it is that item of a list, list/1/icon2.
using System;
using System.Collections.Generic;
using System.IO;

namespace Device
{
	static class Program
	{
		static int Main(string[] args)
		{
			string script = null, data = null;
			var strings = new Dictionary<string, string>();
			for (int i = 0; i < args.Length; i++)
				switch (args[i])
				{
					case "--script": script = args[++i]; break;
					case "--data": data = args[++i]; break;
					case "--set":
						var kv = args[++i].Split('=', 2);
						strings[kv[0]] = kv.Length > 1 ? kv[1] : "";
						break;
					default:
						Console.Error.WriteLine($"usage: Device [--script FILE] [--set NAME=VALUE]... [--data DIR] (unknown: {args[i]})");
						return 2;
				}
			using var phone = new Phone(data, strings);
			Console.Write(phone.Start());
			using var input = script != null ? new StreamReader(script) : Console.In;
			string line;
			while ((line = input.ReadLine()) != null)
			{
				line = line.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
					continue;
				if (line == "quit")
					break;
				Console.WriteLine("> " + line);
				Console.Write(phone.Do(line));
			}
			return 0;
		}
	}
}
