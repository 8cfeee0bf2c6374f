// Stand-in for NI-VISA .NET's resource manager. Its instruments are the GPIB resources that the
// environment variable NIVISA_STANDIN_GPIB names, each with the TCP port on 127.0.0.1 that the
// instrument listens on: "GPIB0::5::INSTR=5025;GPIB0::7::INSTR=5026".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NationalInstruments.Visa
{
	public class ResourceManager : IDisposable
	{
		internal static Dictionary<string, int> Instruments()
		{
			return (Environment.GetEnvironmentVariable("NIVISA_STANDIN_GPIB") ?? "")
				.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(entry => entry.Split('='))
				.ToDictionary(pair => pair[0], pair => int.Parse(pair[1]));
		}

		/// <summary>
		/// The resources matching a VISA expression such as "GPIB?*INSTR", where '?' is any
		/// character and '*' repeats the one before.
		/// </summary>
		public IEnumerable<string> Find(string pattern)
		{
			return Instruments().Keys.Where(name => Regex.IsMatch(name, "^" + pattern.Replace("?", ".") + "$"));
		}

		public void Dispose()
		{
		}
	}
}
