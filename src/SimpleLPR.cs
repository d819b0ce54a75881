/*
 * Implements the engine interface on top of Shimmy and provides the public factory.
 * SimpleLPR.Setup constructs a SimpleLPRImpl, which loads the native library through a new Shimmy
 * and creates one engine handle. Each interface member forwards to a shim wrapper, treats a
 * positive result code or nonzero handle as success, and otherwise throws with the engine's last
 * error text. Processors created here share the shim and engine handle, so the engine must stay
 * undisposed while they are in use.
 */
using System;
using System.Runtime.InteropServices;

namespace SimpleLPR2
{
	internal sealed class SimpleLPRImpl : ISimpleLPR
	{
		private Shimmy _shim;
		private IntPtr _hEng;

		#region Setup and Cleanup

		/// <summary>
		/// The engine handle is released first because release goes through the shim, which skips
		/// the call once the shim has unloaded the library.
		/// </summary>
		void cleanup()
		{
			if (_hEng != IntPtr.Zero)
			{
				_shim.ReferenceCounted_release(_hEng);
				_hEng = IntPtr.Zero;
			}
			if (_shim != null)
			{
				_shim.Dispose();
				_shim = null;
			}
		}
		public void Dispose()
		{
			cleanup();
			GC.SuppressFinalize(this);
		}
		public SimpleLPRImpl()
		{
			_shim = new Shimmy();
			// Setup creates the native engine; a zero handle means creation failed and
			// construction ends with an exception.
			_hEng = _shim.Setup();
			if (_hEng == IntPtr.Zero)
			{
				throw new Exception("Unable to create engine");
			}
		}
		~SimpleLPRImpl()
		{
			cleanup();
		}
		private void throwIfError()
		{
			IntPtr hEI = _shim.lastError_get(_hEng, 1); // Clear flag;
			if (hEI != IntPtr.Zero)
			{
				string desc = _shim.ErrorInfo_description_get(hEI);
				Exception x = new Exception(desc);
				_shim.ReferenceCounted_release(hEI);
				throw x;
			}
		}
		private void check(bool bResult)
		{
			if (!bResult)
			{
				throwIfError();
			}
		}
		#endregion

		#region ISimpleLPR Members
		public uint numSupportedCountries
		{
			get
			{
				return _shim.numSupportedCountries_get(_hEng);
			}
		}

		public string get_countryCode(uint id)
		{
			string val;
			int rval = _shim.countryCode_get(_hEng, id, out val);
			check(rval > 0);
			return val;
		}

		public float get_countryWeight(uint id)
		{
			float val;
			int rval = _shim.countryFromIdWeight_get(_hEng, id, out val);
			check(rval > 0);
			return val;
		}
		public void set_countryWeight(uint id, float val)
		{
			int rval = _shim.countryFromIdWeight_set(_hEng, id, val);
			check(rval > 0);
		}
		public float get_countryWeight(string id)
		{
			float val;
			int rval = _shim.countryFromStringWeight_get(_hEng, id, out val);
			check(rval > 0);
			return val;
		}
		public void set_countryWeight(string id, float val)
		{
			int rval = _shim.countryFromStringWeight_set(_hEng, id, val);
			check(rval > 0);
		}
		public void realizeCountryWeights()
		{
			int rval = _shim.realizeCountryWeights(_hEng);
			check(rval > 0);
		}

		public IProcessor createProcessor()
		{
			IntPtr hProc = _shim.createProcessor(_hEng);
			check(hProc != IntPtr.Zero);

			return new ProcessorImpl(_shim, _hEng, hProc);
		}

		public void set_productKey(string productKeyPath)
		{
			int rval = _shim.productKeyFromFile_set(_hEng, productKeyPath);
			check(rval > 0);
		}
		public void set_productKey(byte[] productKey)
		{
			// Pinning stops the garbage collector from moving the array while the native function
			// reads through the pointer; the handle is freed before the result is checked, so it
			// is released even when check throws.
			GCHandle pinnedArray = GCHandle.Alloc(productKey, GCHandleType.Pinned);
			IntPtr ptr = pinnedArray.AddrOfPinnedObject();
			int rval = _shim.productKeyFromBuffer_set(_hEng, ptr, (uint)productKey.GetLength(0));
			pinnedArray.Free();
			check(rval > 0);
		}

		public VersionNumber versionNumber
		{
			get
			{
				Shimmy.SIMPLELPR_VersionNumber spr;
				int rval = _shim.versionNumber_get(_hEng, out spr);
				check(rval > 0);
				VersionNumber versionNumber;
				versionNumber.A = (int)spr.A;
				versionNumber.B = (int)spr.B;
				versionNumber.C = (int)spr.C;
				versionNumber.D = (int)spr.D;
				return versionNumber;
			}
		}
		#endregion

	}

	public sealed class SimpleLPR
	{
		#region Instance Members
		private SimpleLPR()
		{
		}
		/// <summary>
		/// The only way to obtain an engine, since this constructor is private and SimpleLPRImpl is
		/// internal.
		/// </summary>
		public static ISimpleLPR Setup()
		{
			return new SimpleLPRImpl();
		}
		#endregion
	}


}
