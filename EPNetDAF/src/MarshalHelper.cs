/*
 * Copies managed strings into unmanaged memory as arrays of BSTR pointers. Each method allocates
 * an HGlobal pointer array, converts every string with StringToBSTR, copies the pointers in and
 * returns the element count. On success nothing is freed, so the caller owns both the arrays and
 * every BSTR and must release them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ValteTra.Core;
using ValteTra.Helper;

namespace EPNetDAF
{
    public class MarshalHelper : IDisposable
    {
        private static readonly ILog m_Log = ValteTra.Helper.Log.CallbackLogManager.Instance;

        public MarshalHelper()
        {

        }

        /// <summary>
        /// Keys and values are filled in one pass over the dictionary, so each key lands at the
        /// same index as its value in the two arrays. When inputData is null, the method returns 0
        /// and leaves the ref arguments unchanged.
        /// </summary>
        public int MarshalStringMap(Dictionary<string, string> inputData, ref IntPtr KeysArray, ref IntPtr ValsArray)
        {
            if(inputData == null)
            {
                return 0;
            }

            // Each array holds one pointer per entry; with 8-byte pointers, three entries take 24
            // bytes.
            KeysArray = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)) * inputData.Count);
            ValsArray = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)) * inputData.Count);

            IntPtr[] KeysArr = new IntPtr[inputData.Count];
            IntPtr[] ValsArr = new IntPtr[inputData.Count];

            try
            {
                int i = 0;
                foreach(KeyValuePair<string, string> dataElem in inputData)
                {
                    KeysArr[i] = Marshal.StringToBSTR(dataElem.Key);
                    ValsArr[i] = Marshal.StringToBSTR(dataElem.Value);
                    i++;
                }

                Marshal.Copy(KeysArr, 0, KeysArray, KeysArr.Length);
                Marshal.Copy(ValsArr, 0, ValsArray, ValsArr.Length);

                return inputData.Count;
            }
            catch(Exception ex)
            {
                // Releases the BSTRs created before the failure; slots that were never reached
                // still hold IntPtr.Zero from array creation.
                foreach(IntPtr keyPtr in KeysArr)
                    Marshal.FreeBSTR(keyPtr);

                foreach(IntPtr valPtr in ValsArr)
                    Marshal.FreeBSTR(valPtr);

                m_Log.ErrorFormat(typeof(MarshalHelper), "Failed to marshal map. {0}", ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// Uses the same scheme as MarshalStringMap with a single array. A return of 0 covers null,
        /// empty and failed input alike.
        /// </summary>
        public int MarshalStringList(List<string> inputData, ref IntPtr unmanagedArray)
        {
            if(inputData == null)
            {
                return 0;
            }

            unmanagedArray = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)) * inputData.Count);

            IntPtr[] stringPointers = new IntPtr[inputData.Count];

            try
            {
                int i = 0;
                foreach(string dataElem in inputData)
                {
                    stringPointers[i] = Marshal.StringToBSTR(dataElem);
                    i++;
                }

                Marshal.Copy(stringPointers, 0, unmanagedArray, stringPointers.Length);

                return inputData.Count;
            }
            catch(Exception ex)
            {
                foreach(IntPtr ptr in stringPointers)
                    Marshal.FreeBSTR(ptr);

                m_Log.ErrorFormat(typeof(MarshalHelper), "Failed to marshal list. {0}", ex.Message);
            }

            return 0;
        }

        void IDisposable.Dispose()
        {
        }
    }
}
