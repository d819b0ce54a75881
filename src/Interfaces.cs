using System;
using System.Collections.Generic;
using System.Drawing;

namespace SimpleLPR2
{
	/// <summary>
	/// A struct that holds a List, so copies of one Candidate share the same elements list.
	/// </summary>
	public struct Candidate
	{
		public string text;
		public string country;
		public float confidence;
		public bool brightBackground;
		public List<Element> elements;
	}

	/// <summary>
	/// bbox copies left, top, width and height from the native element box into X, Y, Width and
	/// Height.
	/// </summary>
	public struct Element
	{
		public char glyph;
		public float confidence;
		public Rectangle bbox;
	}

	public interface IProcessor : IDisposable
	{
		// Analyze an image and return the list of candidates found;
		// throws upon failure
		List<Candidate> analyze(IntPtr pImgData, uint widthStep, uint width, uint height, uint maxCharHeight);
		List<Candidate> analyze(string imgPath, uint maxCharHeight);
	}


	/// <summary>
	/// Each part is the native unsigned value cast to int.
	/// </summary>
	public struct VersionNumber
	{
		public int A;
		public int B;
		public int C;
		public int D;
	}

	public interface ISimpleLPR : IDisposable
	{
		// Returns the number of countries for which the engine
		// provides support.
		uint numSupportedCountries { get; }

		// Returns the code for country 'id', or null upon failure
		string get_countryCode(uint id);

		// Gets and Sets a countries' weights, by id, or by relevant string
		float get_countryWeight(uint id);
		/// <summary>
		/// Weight getters and setters throw when the native call reports failure and the engine has
		/// an error recorded.
		/// </summary>
		void set_countryWeight(uint id, float val);
		float get_countryWeight(string id);
		void set_countryWeight(string id, float val);

		// Call after setting all country weights in order to
		// let engine know that new/no weights are in place
		// (v2.2.0 and higher only)
		void realizeCountryWeights();

		// Create a processor instance, which is used to actually do
		// the computation.  Processors are tied directly to the
		// Engine that created them, and as such may reference
		// data that the engine itself holds.  For this reason,
		// the engine must not be deleted while a processor is
		// still in use.
		IProcessor createProcessor();

		// Set the product key, which is stored in an .sprkey file.
		// This must be set before the first call to analyze(...) in
		// order to either unlock the engine for normal use.  This method
		// may be called any number of times on a single Engine instance.
		void set_productKey(string productKeyPath);

		// Sets a product key as a buffer of bytes.
		void set_productKey(Byte[] productKey);

		// Returns engine version
		VersionNumber versionNumber { get; }
	}
}
