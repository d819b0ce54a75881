/*
 * Loads the native recognition library at run time and exposes each of its exported C functions as
 * a typed C# method. The constructor finds the architecture-specific DLL beside the assembly,
 * loads it, and binds every export to a delegate field through pin. The public wrappers then call
 * those delegates with native handles passed as IntPtr, copying UTF-16 string results into managed
 * strings and marshalling structs through sequential layouts. Dispose or the finalizer unloads the
 * library; afterwards only the addRef and release wrappers check whether it is still loaded.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;

namespace SimpleLPR2
{
	internal class Shimmy: IDisposable
	{
		#region External Functions

		[DllImport("kernel32.dll")]
		static extern IntPtr LoadLibrary(string lpFileName);

		[DllImport("kernel32.dll")]
		static extern void SetDllDirectory(string lpFileName);

		[DllImport("kernel32.dll")]
		static extern IntPtr FreeLibrary(IntPtr library);

		[DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
		static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);
		#endregion

		#region Function Declarations

		/// <summary>
		/// Looks up the export whose name equals the delegate type's name, so each delegate type
		/// must be named exactly after its native function; for example the type SIMPLELPR_Setup
		/// binds to the export "SIMPLELPR_Setup", and renaming the type changes what is looked up.
		/// Must run after the library handle is set.
		/// </summary>
		void pin<T>(ref T del) where T : class
		{
			Type type = typeof(T);
			IntPtr ptr = GetProcAddress(_hSimpleLPRNative, type.Name);

			del = Marshal.GetDelegateForFunctionPointer(ptr, type) as T;
		}
		#endregion

		#region Setup and Cleanup

		/// <summary>
		/// Module handle from LoadLibrary; zero means not loaded, which setup, cleanup and the
		/// addRef and release wrappers all test.
		/// </summary>
		private IntPtr _hSimpleLPRNative = IntPtr.Zero;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Acts only while no library is loaded, so a second call does nothing.
		/// </summary>
		private void setup()
		{
			if (_hSimpleLPRNative == IntPtr.Zero)
			{
				string path = Assembly.GetExecutingAssembly().CodeBase;
				if (path.StartsWith(@"file://"))
				{
					path = new Uri(path).LocalPath;
				}
				string root = Path.GetDirectoryName(path);
				string nativeRoot = Path.Combine(root, "native");
				// Pointer size picks the build matching the process: 4 bytes in a 32-bit process
				// selects native\x86, otherwise native\x64, giving for example
				// C:\app\native\x64\SimpleLPR2_native.dll.
				bool is32 = (IntPtr.Size == 4);
				string arch = is32 ? "x86" : "x64";
				string archRoot = Path.Combine(nativeRoot, arch);
				string nativePath = Path.Combine(archRoot, "SimpleLPR2_native.dll");

				// Adding the architecture folder to the DLL search path lets Windows find
				// libraries the native DLL depends on in that same folder when LoadLibrary runs.
				SetDllDirectory(archRoot);
				_hSimpleLPRNative = LoadLibrary(nativePath);
				// LoadLibrary returns zero on failure, so a missing or unloadable DLL stops
				// construction here before any export is bound.
				if (_hSimpleLPRNative == IntPtr.Zero)
				{
					throw new Exception("SimpleLPR2_native.dll not found. Make sure that the contents of the 'native' folder is accessible.");
				}

				// Each wrapper calls its delegate field directly, so every field must be bound
				// here; adding a native function needs a delegate type, a field and a pin call.
				pin(ref _SIMPLELPR_ReferenceCounted_addRef);
				pin(ref _SIMPLELPR_ReferenceCounted_release);
				pin(ref _SIMPLELPR_ErrorInfo_errorCode_get);
				pin(ref _SIMPLELPR_ErrorInfo_description_get);
				pin(ref _SIMPLELPR_Candidate_text_get);
				pin(ref _SIMPLELPR_Candidate_country_get);
				pin(ref _SIMPLELPR_Candidate_confidence_get);
				pin(ref _SIMPLELPR_Candidate_brightBackground_get);
				pin(ref _SIMPLELPR_Candidate_numElements_get);
				pin(ref _SIMPLELPR_Candidate_element_get);				
				pin(ref _SIMPLELPR_Candidates_numCandidates_get);
				pin(ref _SIMPLELPR_Candidates_candidate_get);
				pin(ref _SIMPLELPR_Processor_analyzeBuffer);
				pin(ref _SIMPLELPR_Processor_analyzeFile);
				pin(ref _SIMPLELPR_numSupportedCountries_get);
				pin(ref _SIMPLELPR_countryCode_get);
				pin(ref _SIMPLELPR_countryFromIdWeight_get);
				pin(ref _SIMPLELPR_countryFromStringWeight_get);
				pin(ref _SIMPLELPR_countryFromIdWeight_set);
				pin(ref _SIMPLELPR_countryFromStringWeight_set);
				pin(ref _SIMPLELPR_realizeCountryWeights);
				pin(ref _SIMPLELPR_lastError_get);
				pin(ref _SIMPLELPR_createProcessor);
				pin(ref _SIMPLELPR_productKeyFromFile_set);
				pin(ref _SIMPLELPR_productKeyFromBuffer_set);
				pin(ref _SIMPLELPR_versionNumber_get);
				pin(ref _SIMPLELPR_Setup);
			}
		}
		/// <summary>
		/// The handle is reset to zero so repeated cleanup calls do nothing and the loaded checks
		/// in addRef and release see the library as gone.
		/// </summary>
		private void cleanup()
		{
			if (_hSimpleLPRNative != IntPtr.Zero)
			{
				FreeLibrary(_hSimpleLPRNative);
				_hSimpleLPRNative = IntPtr.Zero;
			}
		}
		/// <summary>
		/// Loads and binds everything at once, so a constructed instance is either ready for use or
		/// the constructor has thrown.
		/// </summary>
		public Shimmy()
		{
			_hSimpleLPRNative = IntPtr.Zero;
			setup();
		}
		~Shimmy()
		{
			Dispose(false);
		}
		/// <summary>
		/// The disposing flag is ignored: both the Dispose and finalizer paths just unload the
		/// library.
		/// </summary>
		protected virtual void Dispose(Boolean disposing)
		{
			cleanup();
		}
		#endregion

		#region SimpleLPR Types
		/// <summary>
		/// Field order, sizes and packing must match the native struct, since the native function
		/// fills it through an out parameter; CharSet.Unicode makes glyph marshal as a two-byte
		/// UTF-16 character.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
		public struct SIMPLELPR_Element
		{
			[MarshalAs(UnmanagedType.R4)]
			public float fConfidence;

			public SIMPLELPR_Rect boundingBox;
			public char glyph;
		};

		/// <summary>
		/// Four 32-bit ints in the order left, top, width, height; ProcessorImpl copies them into a
		/// Rectangle's X, Y, Width and Height.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 8)]
		public struct SIMPLELPR_Rect
		{
			public int left;
			public int top;
			public int width;
			public int height;
		};

		[StructLayout(LayoutKind.Sequential, Pack = 8)]
		public struct SIMPLELPR_VersionNumber
		{
			/// <summary>
			/// Unsigned here; SimpleLPRImpl casts each part to int for the public VersionNumber.
			/// </summary>
			public uint A, B, C, D;
		};
		#endregion

		#region SimpleLPR Functions

		#region void SIMPLELPR_ReferenceCounted_addRef(void *hObj)
		private delegate void SIMPLELPR_ReferenceCounted_addRef(IntPtr hObj);
		private SIMPLELPR_ReferenceCounted_addRef _SIMPLELPR_ReferenceCounted_addRef;
		/// <summary>
		/// Skips the native call once the library has been unloaded, so calls made after cleanup do
		/// nothing.
		/// </summary>
		public void ReferenceCounted_addRef(IntPtr hObj)
		{
			if (_hSimpleLPRNative != IntPtr.Zero)
			{
				_SIMPLELPR_ReferenceCounted_addRef(hObj);
			}
		}
		#endregion

		#region void SIMPLELPR_ReferenceCounted_release(void *hObj)
		private delegate void SIMPLELPR_ReferenceCounted_release(IntPtr hObj);
		private SIMPLELPR_ReferenceCounted_release _SIMPLELPR_ReferenceCounted_release;
		/// <summary>
		/// Same loaded check as addRef; ProcessorImpl and SimpleLPRImpl release candidates,
		/// collections, error objects, processors and the engine through this.
		/// </summary>
		public void ReferenceCounted_release(IntPtr hObj)
		{
			if (_hSimpleLPRNative != IntPtr.Zero)
			{
				_SIMPLELPR_ReferenceCounted_release(hObj);
			}
		}
		#endregion

		#region unsigned int SIMPLELPR_ErrorInfo_errorCode_get(void *hErrInfo);
		private delegate uint SIMPLELPR_ErrorInfo_errorCode_get(IntPtr hErrInfo);
		private SIMPLELPR_ErrorInfo_errorCode_get _SIMPLELPR_ErrorInfo_errorCode_get;
		/// <summary>
		/// From here on the wrappers call their delegates without checking that the library is
		/// loaded.
		/// </summary>
		public uint ErrorInfo_errorCode_get(IntPtr hErrInfo)
		{
			return _SIMPLELPR_ErrorInfo_errorCode_get(hErrInfo);
		}
		#endregion

		#region  PCWSTR SIMPLELPR_ErrorInfo_description_get(
		private delegate IntPtr SIMPLELPR_ErrorInfo_description_get(IntPtr hErrInfo);
		private SIMPLELPR_ErrorInfo_description_get _SIMPLELPR_ErrorInfo_description_get;
		/// <summary>
		/// The returned pointer is a null-terminated UTF-16 string from the native side;
		/// PtrToStringUni copies it, so the managed string stays valid after the error object is
		/// released.
		/// </summary>
		public string ErrorInfo_description_get(IntPtr hErrInfo)
		{
			IntPtr ptr = _SIMPLELPR_ErrorInfo_description_get(hErrInfo);
			return Marshal.PtrToStringUni(ptr);
		}
		#endregion

		#region  PCWSTR SIMPLELPR_Candidate_text_get(
		private delegate IntPtr SIMPLELPR_Candidate_text_get(IntPtr hCandidate);
		private SIMPLELPR_Candidate_text_get _SIMPLELPR_Candidate_text_get;
		/// <summary>
		/// Copied the same way, so Candidate.text survives releasing the candidate handle.
		/// </summary>
		public string Candidate_text_get(IntPtr hCandidate)
		{
			IntPtr ptr = _SIMPLELPR_Candidate_text_get(hCandidate);
			return Marshal.PtrToStringUni(ptr);

		}
		#endregion

		#region  PCWSTR SIMPLELPR_Candidate_country_get(
		private delegate IntPtr SIMPLELPR_Candidate_country_get(IntPtr hCandidate);
		private SIMPLELPR_Candidate_country_get _SIMPLELPR_Candidate_country_get;
		public string Candidate_country_get(IntPtr hCandidate)
		{
			IntPtr ptr = _SIMPLELPR_Candidate_country_get(hCandidate);
			return Marshal.PtrToStringUni(ptr);

		}
		#endregion

		#region  float SIMPLELPR_Candidate_confidence_get(
		private delegate float SIMPLELPR_Candidate_confidence_get(IntPtr hCandidate);
		private SIMPLELPR_Candidate_confidence_get _SIMPLELPR_Candidate_confidence_get;
		public float Candidate_confidence_get(IntPtr hCandidate)
		{
			return _SIMPLELPR_Candidate_confidence_get(hCandidate);
		}
		#endregion

		#region  SIMPLELPR_Bool SIMPLELPR_Candidate_brightBackground_get(
		/// <summary>
		/// The native boolean comes back as an int; ProcessorImpl treats any value above zero as
		/// true.
		/// </summary>
		private delegate int SIMPLELPR_Candidate_brightBackground_get(IntPtr hCandidate);
		private SIMPLELPR_Candidate_brightBackground_get _SIMPLELPR_Candidate_brightBackground_get;
		public int Candidate_brightBackground_get(IntPtr hCandidate)
		{
			return _SIMPLELPR_Candidate_brightBackground_get(hCandidate);
		}
		#endregion

		#region unsigned int SIMPLELPR_Candidate_numElements_get(
		private delegate uint SIMPLELPR_Candidate_numElements_get(IntPtr hCandidate);
		private SIMPLELPR_Candidate_numElements_get _SIMPLELPR_Candidate_numElements_get;
		public uint Candidate_numElements_get(IntPtr hCandidate)
		{
			return _SIMPLELPR_Candidate_numElements_get(hCandidate);
		}
		#endregion

		#region  SIMPLELPR_ResultCode SIMPLELPR_Candidate_element_get(
		/// <summary>
		/// Returns a result code and fills the struct through the out parameter; ProcessorImpl
		/// ignores the code and reads the struct.
		/// </summary>
		private delegate int SIMPLELPR_Candidate_element_get(
			IntPtr hCandidate,
			uint id,
			[MarshalAs(UnmanagedType.Struct)] out SIMPLELPR_Element pElem);
		private SIMPLELPR_Candidate_element_get _SIMPLELPR_Candidate_element_get;
		public int Candidate_element_get(IntPtr hCandidate,
			uint id,
			out SIMPLELPR_Element pElem)
		{
			return _SIMPLELPR_Candidate_element_get(hCandidate, id, out pElem);
		}
		#endregion

		#region unsigned int SIMPLELPR_Candidates_numCandidates_get(void *hCandidates);
		private delegate uint SIMPLELPR_Candidates_numCandidates_get(IntPtr hCandidates);
		private SIMPLELPR_Candidates_numCandidates_get _SIMPLELPR_Candidates_numCandidates_get;
		public uint Candidates_numCandidates_get(IntPtr hCandidates)
		{
			return _SIMPLELPR_Candidates_numCandidates_get(hCandidates);
		}
		#endregion

		#region void *SIMPLELPR_Candidates_candidate_get(void *hCandidates, unsigned int id)
		/// <summary>
		/// Returns a candidate handle that the caller releases after reading it, as cvt in
		/// ProcessorImpl does.
		/// </summary>
		private delegate IntPtr SIMPLELPR_Candidates_candidate_get(IntPtr hCandidates, uint id);
		private SIMPLELPR_Candidates_candidate_get _SIMPLELPR_Candidates_candidate_get;
		public IntPtr Candidates_candidate_get(IntPtr hCandidates, uint id)
		{
			return _SIMPLELPR_Candidates_candidate_get(hCandidates, id);
		}
		#endregion

		#region void *SIMPLELPR_Processor_analyzeBuffer(void *hProcessor,void *pcvImgData, unsigned int widthStep, unsigned int width, unsigned int height, unsigned int maxCharHeight)
		/// <summary>
		/// Returns a candidates collection handle, or zero when analysis failed; the caller tests
		/// for zero and releases the handle afterwards.
		/// </summary>
		private delegate IntPtr SIMPLELPR_Processor_analyzeBuffer(IntPtr hProcessor, IntPtr pcvImgData, uint widthStep, uint width, uint height, uint maxCharHeight);
		private SIMPLELPR_Processor_analyzeBuffer _SIMPLELPR_Processor_analyzeBuffer;
		public IntPtr Processor_analyzeBuffer(IntPtr hProcessor, IntPtr pcvImgData, uint widthStep, uint width, uint height, uint maxCharHeight)
		{
			return _SIMPLELPR_Processor_analyzeBuffer(hProcessor, pcvImgData, widthStep, width, height, maxCharHeight);
		}
		#endregion

		#region void *SIMPLELPR_Processor_analyzeFile(void *hProcessor, PCWSTR pcwsImgPath, unsigned int maxCharHeight)
		private delegate IntPtr SIMPLELPR_Processor_analyzeFile(IntPtr hProcessor, [MarshalAs(UnmanagedType.LPWStr)] string pcwsImgPath, uint maxCharHeight);
		private SIMPLELPR_Processor_analyzeFile _SIMPLELPR_Processor_analyzeFile;
		public IntPtr Processor_analyzeFile(IntPtr hProcessor, string pcwsImgPath, uint maxCharHeight)
		{
			return _SIMPLELPR_Processor_analyzeFile(hProcessor, pcwsImgPath, maxCharHeight);
		}
		#endregion

		#region unsigned int SIMPLELPR_numSupportedCountries_get(void *hEngine)
		private delegate uint SIMPLELPR_numSupportedCountries_get(IntPtr hEngine);
		private SIMPLELPR_numSupportedCountries_get _SIMPLELPR_numSupportedCountries_get;
		public uint numSupportedCountries_get(IntPtr hEngine)
		{
			return _SIMPLELPR_numSupportedCountries_get(hEngine);
		}
		#endregion

		#region int SIMPLELPR_countryCode_get(void *hEngine, unsigned int id, PWSTR *ppcwsCode)
		private delegate int SIMPLELPR_countryCode_get(IntPtr hEngine, uint id, out IntPtr ppcwsCode);
		private SIMPLELPR_countryCode_get _SIMPLELPR_countryCode_get;
		/// <summary>
		/// The string is read from the returned pointer only when the result is positive; otherwise
		/// the out string is null and the pointer is never touched.
		/// </summary>
		public int countryCode_get(IntPtr hEngine, uint id, out string ppcwsCode)
		{
			IntPtr ptr;
			int rval = _SIMPLELPR_countryCode_get(hEngine, id, out ptr);
			ppcwsCode = (rval > 0 ? Marshal.PtrToStringUni(ptr) : null);
			return rval;
		}
		#endregion

		#region int SIMPLELPR_countryFromIdWeight_get(void *hEngine, unsigned int id, float *pfWeight)
		private delegate int SIMPLELPR_countryFromIdWeight_get(IntPtr hEngine, uint id, [MarshalAs(UnmanagedType.R4)] out float pfWeight);
		private SIMPLELPR_countryFromIdWeight_get _SIMPLELPR_countryFromIdWeight_get;
		public int countryFromIdWeight_get(IntPtr hEngine, uint id, out float pfWeight)
		{
			return _SIMPLELPR_countryFromIdWeight_get(hEngine, id, out pfWeight);
		}
		#endregion

		#region int SIMPLELPR_countryFromStringWeight_get(void *hEngine, PCWSTR id, float *fWeight)
		private delegate int SIMPLELPR_countryFromStringWeight_get(IntPtr hEngine, [MarshalAs(UnmanagedType.LPWStr)] string id, [MarshalAs(UnmanagedType.R4)] out float fWeight);
		private SIMPLELPR_countryFromStringWeight_get _SIMPLELPR_countryFromStringWeight_get;
		public int countryFromStringWeight_get(IntPtr hEngine, string id, out float fWeight)
		{
			return _SIMPLELPR_countryFromStringWeight_get(hEngine, id, out fWeight);
		}
		#endregion

		#region int SIMPLELPR_countryFromIdWeight_set(void *hEngine, unsigned int id, float fWeight)
		private delegate int SIMPLELPR_countryFromIdWeight_set(IntPtr hEngine, uint id, float fWeight);
		private SIMPLELPR_countryFromIdWeight_set _SIMPLELPR_countryFromIdWeight_set;
		public int countryFromIdWeight_set(IntPtr hEngine, uint id, float fWeight)
		{
			return _SIMPLELPR_countryFromIdWeight_set(hEngine, id, fWeight);
		}
		#endregion

		#region int SIMPLELPR_countryFromStringWeight_set(void *hEngine, PCWSTR id, float fWeight)
		private delegate int SIMPLELPR_countryFromStringWeight_set(IntPtr hEngine, [MarshalAs(UnmanagedType.LPWStr)] string id, float fWeight);
		private SIMPLELPR_countryFromStringWeight_set _SIMPLELPR_countryFromStringWeight_set;
		public int countryFromStringWeight_set(IntPtr hEngine, string id, float fWeight)
		{
			return _SIMPLELPR_countryFromStringWeight_set(hEngine, id, fWeight);
		}
		#endregion

		#region int SIMPLELPR_realizeCountryWeights(void *hEngine)
		private delegate int SIMPLELPR_realizeCountryWeights(IntPtr hEngine);
		private SIMPLELPR_realizeCountryWeights _SIMPLELPR_realizeCountryWeights;
		public int realizeCountryWeights(IntPtr hEngine)
		{
			return _SIMPLELPR_realizeCountryWeights(hEngine);
		}
		#endregion

		#region void *SIMPLELPR_lastError_get(void *hEngine, unsigned int bClear)
		/// <summary>
		/// Returns an error info handle, or zero when none is stored; a nonzero bClear asks for the
		/// stored error to be cleared as it is read, and the caller releases the returned handle.
		/// </summary>
		private delegate IntPtr SIMPLELPR_lastError_get(IntPtr hEngine, uint bClear);
		private SIMPLELPR_lastError_get _SIMPLELPR_lastError_get;
		public IntPtr lastError_get(IntPtr hEngine, uint bClear)
		{
			return _SIMPLELPR_lastError_get(hEngine, bClear);
		}
		#endregion

		#region void *SIMPLELPR_createProcessor(void *hEngine)
		private delegate IntPtr SIMPLELPR_createProcessor(IntPtr hEngine);
		private SIMPLELPR_createProcessor _SIMPLELPR_createProcessor;
		public IntPtr createProcessor(IntPtr hEngine)
		{
			return _SIMPLELPR_createProcessor(hEngine);
		}
		#endregion

		#region int SIMPLELPR_productKeyFromFile_set(void *hEngine, PCWSTR productKeyPath)
		private delegate int SIMPLELPR_productKeyFromFile_set(IntPtr hEngine, [MarshalAs(UnmanagedType.LPWStr)] string productKeyPath);
		private SIMPLELPR_productKeyFromFile_set _SIMPLELPR_productKeyFromFile_set;
		public int productKeyFromFile_set(IntPtr hEngine, string productKeyPath)
		{
			return _SIMPLELPR_productKeyFromFile_set(hEngine, productKeyPath);
		}
		#endregion

		#region int SIMPLELPR_productKeyFromBuffer_set(void *hEngine, void *key, unsigned int keySize)
		/// <summary>
		/// Takes a raw pointer and a byte count, so the caller must keep the buffer fixed in memory
		/// for the whole call, as SimpleLPRImpl does by pinning the array.
		/// </summary>
		private delegate int SIMPLELPR_productKeyFromBuffer_set(IntPtr hEngine, IntPtr key, uint keySize);
		private SIMPLELPR_productKeyFromBuffer_set _SIMPLELPR_productKeyFromBuffer_set;
		public int productKeyFromBuffer_set(IntPtr hEngine, IntPtr key, uint keySize)
		{
			return _SIMPLELPR_productKeyFromBuffer_set(hEngine, key, keySize);
		}
		#endregion

		#region int SIMPLELPR_versionNumber_get(void *hEngine, SIMPLELPR_VersionNumber *pVersion)
		private delegate int SIMPLELPR_versionNumber_get(IntPtr hEngine, [MarshalAs(UnmanagedType.Struct)] out SIMPLELPR_VersionNumber pVersion);
		private SIMPLELPR_versionNumber_get _SIMPLELPR_versionNumber_get;
		public int versionNumber_get(IntPtr hEngine, out SIMPLELPR_VersionNumber pVersion)
		{
			return _SIMPLELPR_versionNumber_get(hEngine, out pVersion);
		}
		#endregion

		#region void *SIMPLELPR_Setup()
		/// <summary>
		/// Creates the engine and returns its handle, zero on failure; it is the first native call
		/// SimpleLPRImpl makes, and every engine function takes that handle.
		/// </summary>
		private delegate IntPtr SIMPLELPR_Setup();
		private SIMPLELPR_Setup _SIMPLELPR_Setup;
		public IntPtr Setup()
		{
			return _SIMPLELPR_Setup();
		}

		#endregion
		#endregion
	}
}
