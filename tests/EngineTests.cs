/*
 * xUnit tests of the engine that SimpleLPR.Setup creates. They cover reading the version, distinct
 * country codes with null one past the end, and country weights set by id and read by code or the
 * reverse. They check that a bad code or id throws without changing stored weights, that the keys
 * tried here are refused, and that both analyze overloads throw while no valid key is set. Errors
 * arrive as plain Exception and are matched by message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using SimpleLPR2;
using Xunit;

namespace SimpleLPR2.Tests
{
	public class EngineTests
	{
		[Fact]
		public void SetupGivesTheEngineVersionAndDisposes()
		{
			ISimpleLPR lpr = SimpleLPR.Setup();
			VersionNumber v = lpr.versionNumber;
			// Comparing all four parts as one array shows the whole version on a mismatch.
			Assert.Equal(new[] { 2, 2, 0, 0 }, new[] { v.A, v.B, v.C, v.D });
			lpr.Dispose();
		}

		[Fact]
		public void EachCountryHasItsOwnCodeAndThePastTheEndIdHasNone()
		{
			using (ISimpleLPR lpr = SimpleLPR.Setup())
			{
				HashSet<string> codes = new HashSet<string>();
				for (uint id = 0; id < lpr.numSupportedCountries; id++)
				{
					// HashSet.Add returns false on a repeat, so any duplicate code fails here.
					Assert.True(codes.Add(lpr.get_countryCode(id)));
				}
				Assert.NotEmpty(codes);
				// For the id one past the end, get_countryCode returns null, while
				// get_countryWeight with the same id throws.
				Assert.Null(lpr.get_countryCode(lpr.numSupportedCountries));
			}
		}

		[Fact]
		public void WeightsReadBackByIdAndCodeAndBadCountriesThrow()
		{
			using (ISimpleLPR lpr = SimpleLPR.Setup())
			{
				string code = lpr.get_countryCode(1);
				lpr.set_countryWeight(1, 0.25f);
				// Setting by id and reading by code, then the reverse, shows both overloads reach
				// the same weight.
				Assert.Equal(0.25f, lpr.get_countryWeight(code));
				lpr.set_countryWeight(code, 0.5f);
				Assert.Equal(0.5f, lpr.get_countryWeight(1));
				lpr.realizeCountryWeights();

				Assert.Equal("Unknown country code", Assert.Throws<Exception>(() => lpr.set_countryWeight("??", 1f)).Message);
				Assert.Equal("Country id out of range", Assert.Throws<Exception>(() => lpr.get_countryWeight(lpr.numSupportedCountries)).Message);
				// The failed calls above left the weight at 0.5.
				Assert.Equal(0.5f, lpr.get_countryWeight(code));
			}
		}

		[Fact]
		public void EveryProductKeyIsRefused()
		{
			using (ISimpleLPR lpr = SimpleLPR.Setup())
			{
				string path = Path.GetTempFileName();
				// This file exists but holds an invalid key, which separates that error from the
				// one for the missing path.
				File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
				try
				{
					Assert.Equal("Unable to open the product key file", Assert.Throws<Exception>(() => lpr.set_productKey(path + ".missing")).Message);
					Assert.Equal("Invalid product key", Assert.Throws<Exception>(() => lpr.set_productKey(path)).Message);
					Assert.Equal("Invalid product key", Assert.Throws<Exception>(() => lpr.set_productKey(new byte[] { 1, 2, 3 })).Message);
				}
				finally
				{
					File.Delete(path);
				}
			}
		}

		[Fact]
		public void AnalysisNeedsAProductKey()
		{
			ISimpleLPR lpr = SimpleLPR.Setup();
			IProcessor proc = lpr.createProcessor();
			Assert.Equal("A valid product key is required", Assert.Throws<Exception>(() => proc.analyze("plate.jpg", 40)).Message);
			// Unmanaged memory for the pointer overload is freed in the finally block even if the
			// assertion throws.
			IntPtr pixels = Marshal.AllocHGlobal(16);
			try
			{
				Assert.Equal("A valid product key is required", Assert.Throws<Exception>(() => proc.analyze(pixels, 4, 4, 4, 40)).Message);
			}
			finally
			{
				Marshal.FreeHGlobal(pixels);
			}
			proc.Dispose();
			lpr.Dispose();
		}
	}
}
