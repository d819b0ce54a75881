/*
 * Wraps a native processor handle to run plate recognition on an in-memory image or an image file
 * and return managed results. Each analyze call hands the image to the native library, treats a
 * zero result handle as failure and reads the engine's last error, copies every candidate and its
 * elements into managed structs through cvt, then releases the native collection. The processor
 * handle is released on Dispose or finalization.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SimpleLPR2
{
	internal sealed class ProcessorImpl : IProcessor
	{
		private Shimmy _shim;
		/// <summary>
		/// Engine handle, used only to fetch errors, because errors are stored on the engine rather
		/// than the processor; it is not released here.
		/// </summary>
		private IntPtr _hEng;
		private IntPtr _hProc;

		private void cleanup()
		{
			if (_hProc != IntPtr.Zero)
			{
				_shim.ReferenceCounted_release(_hProc);
				_hProc = IntPtr.Zero;
			}
		}
		public void Dispose()
		{
			cleanup();
			GC.SuppressFinalize(this);
		}
		private void throwIfError()
		{
			// Passing 1 asks the native side to clear the stored error as it is read, so a later
			// check does not rethrow the same failure.
			IntPtr hEI = _shim.lastError_get(_hEng, 1); // Clear flag;
			if (hEI != IntPtr.Zero)
			{
				string desc = _shim.ErrorInfo_description_get(hEI);
				Exception x = new Exception(desc);
				// The description is already copied into a managed string, so the error handle can
				// be released before throwing.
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

		private void cvt(IntPtr hCds, List<Candidate> cds)
		{
			uint num = _shim.Candidates_numCandidates_get(hCds);
			for (uint i = 0; i < num; i++)
			{
				IntPtr hCurrent = _shim.Candidates_candidate_get(hCds, i);
				Candidate cd = new Candidate();

				cd.text = _shim.Candidate_text_get(hCurrent);
				cd.country = _shim.Candidate_country_get(hCurrent);

				cd.confidence = _shim.Candidate_confidence_get(hCurrent);
				cd.brightBackground = (_shim.Candidate_brightBackground_get(hCurrent) > 0);
				cd.elements = new List<Element>();
				uint numElems = _shim.Candidate_numElements_get(hCurrent);
				for (uint j = 0; j < numElems; j++)
				{
					Shimmy.SIMPLELPR_Element shimElem;
					_shim.Candidate_element_get(hCurrent, j, out shimElem);
					Element outElem = new Element();
					outElem.glyph = shimElem.glyph;
					outElem.confidence = shimElem.fConfidence;
					outElem.bbox = new Rectangle();
					outElem.bbox.X = shimElem.boundingBox.left;
					outElem.bbox.Y = shimElem.boundingBox.top;
					outElem.bbox.Width = shimElem.boundingBox.width;
					outElem.bbox.Height = shimElem.boundingBox.height;
					cd.elements.Add(outElem);
				}
				_shim.ReferenceCounted_release(hCurrent);
				cds.Add(cd);
			}
		}
		public List<Candidate> analyze(IntPtr pImgData, uint widthStep, uint width, uint height, uint maxCharHeight)
		{
			List<Candidate> cds = new List<Candidate>();
			IntPtr hCds = _shim.Processor_analyzeBuffer(_hProc, pImgData, widthStep, width, height, maxCharHeight);
			check(hCds != IntPtr.Zero);

			cvt(hCds, cds);
			_shim.ReferenceCounted_release(hCds);
			return cds;
		}

		public List<Candidate> analyze(string imgPath, uint maxCharHeight)
		{
			List<Candidate> cds = new List<Candidate>();
			IntPtr hCds = _shim.Processor_analyzeFile(_hProc, imgPath, maxCharHeight);
			check(hCds != IntPtr.Zero);

			cvt(hCds, cds);
			_shim.ReferenceCounted_release(hCds);
			return cds;
		}


		public ProcessorImpl(Shimmy shim, IntPtr hEng, IntPtr hProc)
		{
			_shim = shim;
			_hEng = hEng;
			_hProc = hProc;
		}

		~ProcessorImpl()
		{
			cleanup();
		}
	}
}
