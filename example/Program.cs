/*
 * Prints the engine version and each supported country's code and weight, then optionally loads a
 * product key from the second argument and analyzes the image named by the first. Each candidate
 * is printed with its elements. A refused key is only reported and the run goes on. Analysis
 * errors are caught and printed, and the processor is disposed before the engine.
 */
using System;
using System.Collections.Generic;
using SimpleLPR2;

namespace SimpleLPR2.Example
{
	/// <summary>
	/// Usage: example &lt;image file&gt; [product key file]
	/// </summary>
	internal static class Program
	{
		static int Main(string[] args)
		{
			// Without an image path there is nothing to analyze, so the program exits with status
			// 1 before creating the engine.
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: example <image file> [product key file]");
				return 1;
			}

			ISimpleLPR lpr = SimpleLPR.Setup();
			VersionNumber v = lpr.versionNumber;
			Console.WriteLine("Engine version {0}.{1}.{2}.{3}", v.A, v.B, v.C, v.D);
			for (uint id = 0; id < lpr.numSupportedCountries; id++)
			{
				string code = lpr.get_countryCode(id);
				Console.WriteLine("Country {0}: weight {1}", code, lpr.get_countryWeight(id));
			}

			if (args.Length > 1)
			{
				try
				{
					// If the key is refused, only a message is printed. The tests show that
					// analysis without a valid key throws, which the catch below reports.
					lpr.set_productKey(args[1]);
				}
				catch (Exception x)
				{
					Console.WriteLine("Product key refused: {0}", x.Message);
				}
			}

			IProcessor proc = lpr.createProcessor();
			try
			{
				List<Candidate> cds = proc.analyze(args[0], 120);
				Console.WriteLine("{0} candidate(s)", cds.Count);
				foreach (Candidate cd in cds)
				{
					Console.WriteLine("{0} [{1}] confidence {2}, bright background {3}", cd.text, cd.country, cd.confidence, cd.brightBackground);
					foreach (Element e in cd.elements)
					{
						Console.WriteLine("  '{0}' confidence {1}, box {2}", e.glyph, e.confidence, e.bbox);
					}
				}
			}
			catch (Exception x)
			{
				Console.WriteLine("Analysis failed: {0}", x.Message);
			}

			// The processor is released before the engine that created it. The exit status is 0
			// even when the key or the analysis failed.
			proc.Dispose();
			lpr.Dispose();
			return 0;
		}
	}
}
