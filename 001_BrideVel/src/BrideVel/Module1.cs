/*
 * Connects native callers to managed host objects and supplies the low-level helpers that native
 * code relies on. Several pointer-sized slots hold a GCHandle: one group of methods allocates the
 * handle with an empty target, sets or reads the target, and frees it, and that order must hold.
 * The lock entry points turn native arguments into managed collections and call information, call
 * the repository host found through such a slot, and write any failure into a CManagedError
 * instead of letting it propagate. Other helpers cover COM strings, heap and task memory with size
 * checks, and HRESULT conversion. The last group tracks module load and unload through the shared
 * counter efe and several static flags.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BrideVel
{
    unsafe partial class Module1
    {
        /// <summary>
        /// Releases locks for the given object versions on the repository host held in p's handle
        /// slot. Any exception is caught and written to error, so the native caller never sees a
        /// managed exception.
        /// </summary>
        internal unsafe static void fmi(CContentProviderHost* p, CMF_ExtensionCallInformation* callinfo, uint ulObjVerCount, CMF_ObjVer* pobjverObjVers, [MarshalAs(UnmanagedType.U1)] bool bCancellable, bg* arrReleasedObjVers, CManagedError* error)
        {
            Exception ex5 = null;
            CyviRel.Common.Types.ObjVerCollection vecDiscarded5 = null;
            ex5 = null;
            try
            {
                CyviRel.ExternalConnectorHost.CallContext cc = null;
                // Conversion runs inside the try, so an exception while reading the native arrays
                // is also written to error.
                CyviRel.Common.Types.ObjVerCollection vecObjVers4 = fhp(ulObjVerCount, pobjverObjVers);
                CyviRel.Common.Types.CallInformation callinfo3 = fhp(callinfo);
                cc = fni(((hk*)p)).CreateCallContext(callinfo3);
                vecDiscarded5 = null;
                ex5 = null;
                // The host reports failure through ex5 rather than by throwing, and it can fill
                // vecDiscarded5 at the same time.
                fni(((hk*)p)).ReleaseLockForObjects(cc, vecObjVers4, bCancellable, ref vecDiscarded5, ref ex5);
                // The collection is copied out before ex5 is checked, so whatever the host
                // returned reaches arrReleasedObjVers even when an exception is also reported.
                fnq(vecDiscarded5, arrReleasedObjVers);
                if ((ex5 != null))
                {
                    fsg(error, ex5);
                }
            }
            catch (Exception ex)
            {
                fsg(error, ex);
            }
        }

        /// <summary>
        /// Same pattern as fmi, but calls DiscardLockForObjects and also passes bForce. The
        /// returned collection is written to arrDiscardedObjVers, and host or conversion failures
        /// go into error.
        /// </summary>
        internal unsafe static void fmj(CContentProviderHost* p, CMF_ExtensionCallInformation* callinfo, uint ulObjVerCount, CMF_ObjVer* pobjverObjVers, [MarshalAs(UnmanagedType.U1)] bool bForce, [MarshalAs(UnmanagedType.U1)] bool bCancellable, bg* arrDiscardedObjVers, CManagedError* error)
        {
            Exception ex6 = null;
            CyviRel.Common.Types.ObjVerCollection vecUnreleased6 = null;
            ex6 = null;
            try
            {
                CyviRel.ExternalConnectorHost.CallContext cc = null;
                CyviRel.Common.Types.ObjVerCollection vecObjVers5 = fhp(ulObjVerCount, pobjverObjVers);
                CyviRel.Common.Types.CallInformation callinfo4 = fhp(callinfo);
                cc = fni(((hk*)p)).CreateCallContext(callinfo4);
                vecUnreleased6 = null;
                ex6 = null;
                fni(((hk*)p)).DiscardLockForObjects(cc, vecObjVers5, bForce, bCancellable, ref vecUnreleased6, ref ex6);
                // Copied out before the exception check, as in fmi, so partial results still reach
                // the caller.
                fnq(vecUnreleased6, arrDiscardedObjVers);
                if ((ex6 != null))
                {
                    fsg(error, ex6);
                }
            }
            catch (Exception ex)
            {
                fsg(error, ex);
            }
        }

        /// <summary>
        /// Reinterprets p as the matching std type and forwards to its helper. fmv, fmx and fnb
        /// follow the same pattern with their own type pairs.
        /// </summary>
        internal unsafe static void fml(gc* p)
        {
            htt(((std.gx*)p));
        }

        internal unsafe static void fmv(gk* p)
        {
            htg(((std.gp*)p));
        }

        internal unsafe static void fmx(gl* p)
        {
            htc(((std.go*)p));
        }

        internal unsafe static void fnb(gm* p)
        {
            hsx(((std.gn*)p));
        }

        /// <summary>
        /// The first 8 bytes at p hold a GCHandle as an integer. This reads that handle and returns
        /// its target as the repository host. The slot must first be set up by fnl and must not be
        /// read after fnk has zeroed it.
        /// </summary>
        [System.Security.SecuritySafeCritical()]
        internal unsafe static CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.RepositoryConnectorHost fni(hk* p)
        {
            IntPtr ptr = new IntPtr(*((long*)p));
            System.Runtime.InteropServices.GCHandle gcHandle = ((System.Runtime.InteropServices.GCHandle)(ptr));
            return ((CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.RepositoryConnectorHost)(gcHandle.Target));
        }

        /// <summary>
        /// Replaces the target of the existing handle in p's slot. It allocates nothing, so fnl
        /// must have run first.
        /// </summary>
        [System.Security.SecurityCritical()]
        [System.Diagnostics.DebuggerStepThrough()]
        internal unsafe static hk* fnj(hk* p, CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.RepositoryConnectorHost t)
        {
            IntPtr ptr = new IntPtr(*((long*)p));
            System.Runtime.InteropServices.GCHandle gcHandle = ((System.Runtime.InteropServices.GCHandle)(ptr));
            gcHandle.Target = t;
            return p;
        }

        /// <summary>
        /// Frees the handle and zeroes the slot, so a later read finds zero rather than the freed
        /// handle value.
        /// </summary>
        [System.Security.SecurityCritical()]
        [System.Diagnostics.DebuggerStepThrough()]
        internal unsafe static void fnk(hk* p)
        {
            IntPtr ptr = new IntPtr(*((long*)p));
            System.Runtime.InteropServices.GCHandle gcHandle = ((System.Runtime.InteropServices.GCHandle)(ptr));
            gcHandle.Free();
            *((long*)p) = ((long)(IntPtr.Zero));
        }

        /// <summary>
        /// Allocates a new handle with a null target and stores it in p's slot. It does not free
        /// any handle already stored there.
        /// </summary>
        [System.Security.SecuritySafeCritical()]
        [System.Diagnostics.DebuggerStepThrough()]
        internal unsafe static hk* fnl(hk* p)
        {
            IntPtr ptr = ((IntPtr)(System.Runtime.InteropServices.GCHandle.Alloc(null)));
            *((long*)p) = ((long)(ptr));
            return p;
        }

        /// <summary>
        /// Returns the FileTransferSession that is the target of the handle in p's slot.
        /// </summary>
        [System.Security.SecuritySafeCritical()]
        internal unsafe static CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.FileTransferSession fsb(hl* p)
        {
            IntPtr ptr = new IntPtr(*((long*)p));
            System.Runtime.InteropServices.GCHandle gcHandle = ((System.Runtime.InteropServices.GCHandle)(ptr));
            return ((CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.FileTransferSession)(gcHandle.Target));
        }

        /// <summary>
        /// Reads the same slot as fsb in the same way.
        /// </summary>
        [System.Security.SecuritySafeCritical()]
        internal unsafe static CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.FileTransferSession fsc(hl* p)
        {
            IntPtr ptr = new IntPtr(*((long*)p));
            System.Runtime.InteropServices.GCHandle gcHandle = ((System.Runtime.InteropServices.GCHandle)(ptr));
            return ((CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.FileTransferSession)(gcHandle.Target));
        }

        /// <summary>
        /// Sets the session as the target of the existing handle in p's slot. The handle must
        /// already be allocated.
        /// </summary>
        [System.Security.SecurityCritical()]
        [System.Diagnostics.DebuggerStepThrough()]
        internal unsafe static hl* fsd(hl* p, CyviRel.ExternalConnectorHost.RepositoryConnectorHosting.FileTransferSession t)
        {
            IntPtr ptr = new IntPtr(*((long*)p));
            System.Runtime.InteropServices.GCHandle gcHandle = ((System.Runtime.InteropServices.GCHandle)(ptr));
            gcHandle.Target = t;
            return p;
        }

        /// <summary>
        /// Frees the session handle and clears the slot to zero.
        /// </summary>
        [System.Security.SecurityCritical()]
        [System.Diagnostics.DebuggerStepThrough()]
        internal unsafe static void fse(hl* p)
        {
            IntPtr ptr = new IntPtr(*((long*)p));
            System.Runtime.InteropServices.GCHandle gcHandle = ((System.Runtime.InteropServices.GCHandle)(ptr));
            gcHandle.Free();
            *((long*)p) = ((long)(IntPtr.Zero));
        }

        /// <summary>
        /// Treats the first 8 bytes of p as a pointer and returns it as the ATL type. fst returns
        /// the same value typed as the interface.
        /// </summary>
        internal unsafe static ATL.hu* fsr(ATL.ht* p)
        {
            return ((ATL.hu*)(*((long*)p)));
        }

        /// <summary>
        /// Returns the address of the slot itself rather than its contents, so a callee can write
        /// an interface pointer into it.
        /// </summary>
        internal unsafe static IGetMotiveErrorInfo** fss(ATL.ht* p)
        {
            return ((IGetMotiveErrorInfo**)(p));
        }

        internal unsafe static IGetMotiveErrorInfo* fst(ATL.ht* p)
        {
            return ((IGetMotiveErrorInfo*)(*((long*)p)));
        }

        /// <summary>
        /// Zeroes the pointer slot and returns p, giving a null-initialized wrapper.
        /// </summary>
        internal unsafe static ATL.hm* fsv(ATL.hm* p)
        {
            *((long*)p) = 0;
            return p;
        }

        /// <summary>
        /// fsy, fsz and fta mirror fsr, fss and fst for the cp wrapper: they return the stored
        /// pointer, the slot address, and the stored pointer typed as the interface.
        /// </summary>
        internal unsafe static ATL.hv* fsy(ATL.cp* p)
        {
            return ((ATL.hv*)(*((long*)p)));
        }

        internal unsafe static ISetMotiveErrorInfo** fsz(ATL.cp* p)
        {
            return ((ISetMotiveErrorInfo**)(p));
        }

        internal unsafe static ISetMotiveErrorInfo* fta(ATL.cp* p)
        {
            return ((ISetMotiveErrorInfo*)(*((long*)p)));
        }

        /// <summary>
        /// Returns the 8-byte value at p as a pointer without changing the slot. fte does the same,
        /// typed as a byte string.
        /// </summary>
        internal unsafe static ATL.hw* ftd(ATL.fh* p)
        {
            return ((ATL.hw*)(*((long*)p)));
        }

        internal unsafe static sbyte* fte(ATL.hx* p)
        {
            return ((sbyte*)(*((long*)p)));
        }

        /// <summary>
        /// Frees the stored block only when the slot is nonzero. The slot is not cleared
        /// afterwards.
        /// </summary>
        internal unsafe static void ftj(ATL.hy* p)
        {
            ulong val = ((ulong)(*((long*)p)));
            if ((val != 0))
            {
                free(val);
            }
        }

        /// <summary>
        /// Copies nElements bytes and turns ftu's error code into an exception. Code 0 and code 80
        /// return normally; 12 raises a memory exception, and 22, 34 or any other code raise an
        /// invalid-argument exception.
        /// </summary>
        internal unsafe static void ftn(byte* pDest, byte* pSrc, ulong nElements)
        {
            // The same count is passed as both destination and source size, so ftu's range check
            // cannot fail from here. Only null pointers produce an error, and only when nElements
            // is nonzero.
            int result = ftu(((void*)(pDest)), nElements, ((void*)(pSrc)), nElements);
            switch (result)
            {
                case 0:
                    break;
                case 12:
                    AfxThrowMemoryException();
                    break;
                case 22:
                    AfxThrowInvalidArgException();
                    break;
                case 34:
                    AfxThrowInvalidArgException();
                    break;
                case 80:
                    break;
                default:
                    AfxThrowInvalidArgException();
                    break;
            }
        }

        /// <summary>
        /// Assigns A_0 into p through elb, with both pointers reinterpreted as the cr type, and
        /// returns p for chaining.
        /// </summary>
        internal unsafe static boost.tuples.cq* ipw(boost.tuples.cq* p, boost.tuples.cq* A_0)
        {
            elb(((boost.tuples.cr*)(p)), ((boost.tuples.cr*)(A_0)));
            return p;
        }

        /// <summary>
        /// Frees the BSTR held at p. If bit 0 of A_0 is set, it also deletes the 8-byte object
        /// itself. It returns p either way.
        /// </summary>
        internal unsafe static void* fto(ATL.CComBSTR* p, uint A_0)
        {
            SysFreeString(*((long*)p));
            if (((A_0 & 1) != 0))
            {
                delete(((void*)(p)), 8);
            }
            return p;
        }

        /// <summary>
        /// Builds an HRESULT from the thread's last error and passes it to elm. A value that is
        /// zero or already negative as an int passes through unchanged. Otherwise the low 16 bits
        /// are ORed with 2147942400; for example, 5 becomes 2147942405, which is negative as an
        /// int.
        /// </summary>
        internal static void ftp()
        {
            uint dw = GetLastError();
            uint dwRet;
            if (((int)(dw) <= 0))
            {
                dwRet = dw;
            }
            else
            {
                dwRet = ((uint)((((ulong)((dw & 65535)) | 2147942400))));
            }
            elm(((int)(dwRet)));
        }

        /// <summary>
        /// Returns a fixed 3 regardless of state.
        /// </summary>
        internal static uint ftq()
        {
            return 3;
        }

        /// <summary>
        /// Hands the BSTR to the caller and zeroes the slot, so the wrapper no longer frees it.
        /// </summary>
        internal unsafe static char* ftr(ATL.CComBSTR* p)
        {
            char* bstrTemp = ((char*)(*((long*)p)));
            *((long*)p) = 0;
            return bstrTemp;
        }

        /// <summary>
        /// Returns true when hwc returns anything other than zero.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal unsafe static bool fts(ATL.aj* str1, char* psz2)
        { byte temp = 0; if ((hwc(str1, psz2) != 0)) temp = 1; return temp != 0; }

        /// <summary>
        /// True when the wrapper holds no BSTR. A_0 is ignored.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal unsafe static bool ftt(ATL.CComBSTR* p, void* A_0)
        { return ((*((long*)p) != 0) ? ((byte)(0)) : ((byte)(1))) != 0; }

        /// <summary>
        /// A bounds-checked memmove, so overlapping ranges are allowed. Errors set errno, call the
        /// invalid-parameter handler and return the code.
        /// </summary>
        internal unsafe static int ftu(void* _Destination, ulong _DestinationSize, void* _Source, ulong _SourceSize)
        {
            // A zero-length copy succeeds before the null checks, so null pointers are accepted
            // when the size is 0.
            if (_SourceSize == 0ul)
            {
                return 0;
            }
            if (_Destination == null)
            {
                *_errno() = 22;
                _invalid_parameter_noinfo(); return 22;//EINVAL
            }
            if (_Source == null)
            {
                *_errno() = 22;
                _invalid_parameter_noinfo(); return 22;//EINVAL
            }
            // For example, a destination size of 4 and a source size of 8 returns 34 and copies
            // nothing.
            if (_DestinationSize < _SourceSize)
            {
                *_errno() = 34;
                _invalid_parameter_noinfo(); return 34;//ERANGE
            }
            memmove(_Destination, _Source, _SourceSize); return 0;
        }

        /// <summary>
        /// Zeroes the slot and returns p, so the wrapper starts out null.
        /// </summary>
        internal unsafe static ATL.co* ftv(ATL.co* p)
        {
            *((long*)p) = 0;
            return p;
        }

        /// <summary>
        /// ftw returns the raw BSTR and keeps ownership in the wrapper. ftx returns the slot
        /// address so a callee can store a new BSTR.
        /// </summary>
        internal unsafe static char* ftw(ATL.CComBSTR* p)
        {
            return ((char*)(*((long*)p)));
        }

        internal unsafe static char** ftx(ATL.CComBSTR* p)
        {
            return ((char**)(p));
        }

        /// <summary>
        /// Frees the GCHandle in an hz slot and zeroes the slot.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        [System.Security.SecurityCritical()]
        internal unsafe static void fxz(hz* p)
        {
            IntPtr ptr = new IntPtr(*((long*)p));
            System.Runtime.InteropServices.GCHandle gcHandle = ((System.Runtime.InteropServices.GCHandle)(ptr));
            gcHandle.Free();
            *((long*)p) = ((long)(IntPtr.Zero));
        }

        /// <summary>
        /// Reads the IntelligenceServiceHost from the GCHandle in p's slot. gcg, gch and gci set
        /// the target, free the handle, and allocate it with a null target, in the same order as
        /// the repository host slot.
        /// </summary>
        [System.Security.SecuritySafeCritical()]
        internal unsafe static CyviRel.ExternalConnectorHost.IntelligenceServiceHosting.IntelligenceServiceHost gcf(ic* p)
        {
            IntPtr ptr = new IntPtr(*((long*)p));
            System.Runtime.InteropServices.GCHandle gcHandle = ((System.Runtime.InteropServices.GCHandle)(ptr));
            return ((CyviRel.ExternalConnectorHost.IntelligenceServiceHosting.IntelligenceServiceHost)(gcHandle.Target));
        }

        [System.Security.SecurityCritical()]
        [System.Diagnostics.DebuggerStepThrough()]
        internal unsafe static ic* gcg(ic* p, CyviRel.ExternalConnectorHost.IntelligenceServiceHosting.IntelligenceServiceHost t)
        {
            IntPtr ptr = new IntPtr(*((long*)p));
            System.Runtime.InteropServices.GCHandle gcHandle = ((System.Runtime.InteropServices.GCHandle)(ptr));
            gcHandle.Target = t;
            return p;
        }

        [System.Security.SecurityCritical()]
        [System.Diagnostics.DebuggerStepThrough()]
        internal unsafe static void gch(ic* p)
        {
            IntPtr ptr = new IntPtr(*((long*)p));
            System.Runtime.InteropServices.GCHandle gcHandle = ((System.Runtime.InteropServices.GCHandle)(ptr));
            gcHandle.Free();
            *((long*)p) = ((long)(IntPtr.Zero));
        }

        [System.Security.SecuritySafeCritical()]
        [System.Diagnostics.DebuggerStepThrough()]
        internal unsafe static ic* gci(ic* p)
        {
            IntPtr ptr = ((IntPtr)(System.Runtime.InteropServices.GCHandle.Alloc(null)));
            *((long*)p) = ((long)(ptr));
            return p;
        }

        /// <summary>
        /// Writes each exception in the InnerException chain to the error scope through fsh. At the
        /// end of the chain it may continue with an exception rebuilt from bytes stored in
        /// thread-local cross-domain storage.
        /// </summary>
        internal unsafe static void gcm(CManagedErrorScope* p, Exception ex)
        {
            Exception recurseEx = ex;
            while ((recurseEx != null))
            {
                fsh(((CManagedError*)(p)), recurseEx);
                Exception ie = recurseEx;
                recurseEx = recurseEx.InnerException;
                // The stored bytes are checked only when the chain runs out. A successful
                // deserialization becomes the new recurseEx, so the loop also walks that
                // exception's chain.
                if ((recurseEx == null))
                {
                    byte[] bytes = CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain.CrossDomainExceptionStorage.Local.Get();
                    if ((bytes != null))
                    {
                        // The formatter uses a CrossAppDomain streaming context and the
                        // ExceptionBinder to control which types are resolved during
                        // deserialization.
                        System.Runtime.Serialization.StreamingContext context = new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.CrossAppDomain);
                        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter(null, context);
                        formatter.Binder = new CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain.ExceptionBinder();
                        try
                        {
                            System.IO.MemoryStream m = new System.IO.MemoryStream(bytes);
                            recurseEx = (formatter.Deserialize(m) as Exception);
                        }
                        catch (Exception)
                        {
                            //ignore this.
                        }
                        // The storage is cleared after one use, so the loop finds null the next
                        // time it reaches the end of a chain and stops.
                        if ((bytes != null))
                        {
                            CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain.CrossDomainExceptionStorage.Local.Set(null);
                        }
                    }
                    // If the last exception in the chain was a SerializationException and a stored
                    // exception was recovered, that exception's message is also recorded with a
                    // fixed code before fsh records it on the next pass.
                    if ((ie is System.Runtime.Serialization.SerializationException))
                    {
                        if ((recurseEx != null))
                        {
                            fsi(((CManagedError*)(p)), recurseEx.Message, -2146233088);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards to gka with p viewed as the module object and returns p.
        /// </summary>
        internal unsafe static ATL.ig* ggr(ATL.ig* p)
        {
            gka(((ATL.CAtlModule*)(p)));
            return p;
        }

        /// <summary>
        /// Runs the KeyValuePair cleanup through hxc. If bit 0 of A_0 is set, it also deletes the
        /// 16-byte object. It returns p either way.
        /// </summary>
        internal unsafe static void* ggu(RegisterServerHelper.KeyValuePair* p, uint A_0)
        {
            hxc(p);
            if (((A_0 & 1) != 0))
            {
                delete(((void*)(p)), 16);
            }
            return p;
        }

        /// <summary>
        /// Returns a fixed 5000, whatever p is; ggx returns null and ggy returns 0.
        /// </summary>
        internal unsafe static uint ggw(CWinApp* p)
        {
            return 5000;
        }

        internal unsafe static void* ggx(CWinApp* p)
        {
            return null;
        }

        internal unsafe static uint ggy(CWinApp* p)
        {
            return 0;
        }

        /// <summary>
        /// No-op, like ghg, ghh, gkb, gia and hdr below.
        /// </summary>
        internal unsafe static void ghf(CObject* p, CDumpContext* dc)
        {
        }

        internal unsafe static void ghg(CObject* p)
        {
        }

        internal unsafe static void ghh(CObject* p, CArchive* ar)
        {
        }

        /// <summary>
        /// A_1 is never written, so the caller's out pointer keeps whatever value it had.
        /// </summary>
        internal unsafe static int gho(ATL.CRegObject* p, _GUID* A_0, void** A_1)
        {
            return -2147467263; // E_NOTIMPL
        }

        internal unsafe static uint ghp(ATL.CRegObject* p)
        {
            return 1;
        }

        internal unsafe static uint ghq(ATL.CRegObject* p)
        {
            return 0/*FALSE*/;
        }

        internal unsafe static void ghs(ATL.ii* p)
        {
            ghu(p);
        }

        /// <summary>
        /// Releases the stored value through hhs and then nulls the slot, so a second call passes
        /// zero.
        /// </summary>
        internal unsafe static void ghz(ATL.ik* p)
        {
            hhs(*((long*)p));
            *((long*)p) = 0/*NULL*/;
        }

        internal unsafe static void gia(void* A_0, char** A_1)
        {
        }

        internal unsafe static void gif(ATL.il* p)
        {
            free(*((long*)p));
        }

        /// <summary>
        /// Allocates nBytes with malloc into p's slot. On a null result, elm receives a fixed error
        /// code before the result is stored. giz and gje follow the same pattern, and gif, gix and
        /// gjc free the slot without clearing it.
        /// </summary>
        internal unsafe static void gih(ATL.il* p, ulong nBytes)
        {
            char* t = ((char*)(malloc(nBytes)));
            if ((t == null))
            {
                elm(-2147024882);
            }
            *((long*)p) = ((long)(t));
        }

        /// <summary>
        /// Same conversion as ftp, but returns the HRESULT instead of passing it to elm.
        /// </summary>
        internal static int gii()
        {
            uint dw = GetLastError();
            uint dwRet;
            if (((int)(dw) <= 0))
            {
                dwRet = dw;
            }
            else
            {
                dwRet = ((uint)((((ulong)((dw & 65535)) | 2147942400))));
            }
            return ((int)(dwRet));
        }

        /// <summary>
        /// Multiplies in 64 bits and rejects sizes above 4294967295 by returning null instead of
        /// truncating. For example, 70000 × 70000 = 4900000000, which is too large, so the result
        /// is null. Otherwise it allocates with CoTaskMemAlloc.
        /// </summary>
        internal unsafe static void* gij(uint nCount, uint nSize)
        {
            ulong n = ((ulong)(nCount) * nSize);
            uint uiSizeInBytes;
            if ((n <= 4294967295ul))
            {
                uiSizeInBytes = ((uint)(n));
            }
            else
            {
                return null;
            }
            return CoTaskMemAlloc(uiSizeInBytes);
        }

        /// <summary>
        /// Same size check as gij before CoTaskMemRealloc. On overflow it returns null without
        /// touching pvMemory.
        /// </summary>
        internal unsafe static void* giq(void* pvMemory, uint nCount, uint nSize)
        {
            ulong n = ((ulong)(nCount) * nSize);
            uint uiSizeInBytes;
            if ((n <= 4294967295ul))
            {
                uiSizeInBytes = ((uint)(n));
            }
            else
            {
                return null;
            }
            return CoTaskMemRealloc(pvMemory, uiSizeInBytes);
        }

        internal unsafe static void gix(ATL.iq* p)
        {
            free(*((long*)p));
        }

        internal unsafe static void giz(ATL.iq* p, ulong nBytes)
        {
            char* t = ((char*)(malloc(nBytes)));
            if ((t == null))
            {
                elm(-2147024882);
            }
            *((long*)p) = ((long)(t));
        }

        internal unsafe static void gjc(ATL.it* p)
        {
            free(*((long*)p));
        }

        internal unsafe static void gje(ATL.it* p, ulong nBytes)
        {
            byte* t = ((byte*)(malloc(nBytes)));
            if ((t == null))
            {
                elm(-2147024882);
            }
            *((long*)p) = ((long)(t));
        }

        /// <summary>
        /// Multiplies only when the result fits in 64 bits, checked by dividing the maximum value
        /// by tLeft. A zero left operand gives 0. On overflow, elm is called and t stays 0.
        /// </summary>
        internal static ulong gjf(ulong tLeft, ulong tRight)
        {
            ulong t = default(ulong);
            if ((tLeft == 0))
            {
                t = 0;
            }
            else if (((0xFFFFFFFFFFFFFFFF / tLeft) >= tRight))
            {
                t = (tLeft * tRight);
            }
            else
            {
                elm(-2147024362);
            }
            return t;
        }

        /// <summary>
        /// Converts one hex digit to its value; any other character gives 0. For example, 'c' (99)
        /// − 87 = 12 and 'C' (67) − 55 = 12.
        /// </summary>
        internal static byte gjg([MarshalAs(UnmanagedType.U2)] char ch)
        {
            switch (ch)
            {
                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                    {
                        return ((byte)(((int)(ch) - 48)));
                    }
                case 'a':
                case 'b':
                case 'c':
                case 'd':
                case 'e':
                case 'f':
                    {
                        return ((byte)(((int)(ch) - 87)));
                    }
                case 'A':
                case 'B':
                case 'C':
                case 'D':
                case 'E':
                case 'F':
                    {
                        return ((byte)(((int)(ch) - 55)));
                    }
                default:
                    {
                        return 0;
                    }
            }
        }

        /// <summary>
        /// Same mapping as ftp and gii, applied to a given error code. For example, 3 becomes 3 |
        /// 2147942400 = 2147942403.
        /// </summary>
        internal static int gjr(uint nError)
        {
            uint dwRet;
            if (((int)(nError) <= 0))
            {
                dwRet = nError;
            }
            else
            {
                dwRet = ((uint)((((ulong)((nError & 65535)) | 2147942400))));
            }
            return ((int)(dwRet));
        }

        internal unsafe static void gkb(ATL._ATL_MODULE70* p)
        {
        }

        internal unsafe static void gkf(CSingleLock* p)
        {
            hxg(p);
        }

        internal unsafe static void gso(ji* p)
        {
            hxv(((std.jl*)(p)));
        }

        /// <summary>
        /// Thin wrappers: this one and MessageBox, SendMessage and FormatMessage below forward to
        /// the wide-character APIs with arguments unchanged.
        /// </summary>
        internal static int IsolationAwareFindActCtxSectionStringW(uint dwFlags, _GUID* lpExtensionGuid, uint ulSectionId, char* lpStringToFind, tagACTCTX_SECTION_KEYED_DATA* ReturnedData)
        { return FindActCtxSectionStringW(dwFlags, lpExtensionGuid, ulSectionId, lpStringToFind, ReturnedData); }

        /// <summary>
        /// The slot value named len is the BSTR pointer itself. Zero gives null; otherwise a new
        /// BSTR is allocated with the same byte length and contents.
        /// </summary>
        internal unsafe static char* gwr(ATL.CComBSTR* p)
        {
            ulong len = ((ulong)(*((long*)p)));
            if ((len == 0))
            {
                return null;
            }
            if ((len != 0))
            {
                return SysAllocStringByteLen(*((long*)p), SysStringByteLen(len));
            }
            return SysAllocStringByteLen(null, 0);
        }

        /// <summary>
        /// Releases the stored value through hhs but leaves the slot as it was.
        /// </summary>
        internal unsafe static void gyh(msclr.interop.details.jp* p)
        {
            hhs(*((long*)p));
        }

        /// <summary>
        /// Runs hzo on p. If bit 0 of A_0 is set, it also deletes the 16-byte object, then returns
        /// p.
        /// </summary>
        internal unsafe static void* gyi(rapidjson.jo* p, uint A_0)
        {
            hzo(p);
            if (((A_0 & 1) != 0))
            {
                delete(((void*)(p)), 16);
            }
            return p;
        }

        /// <summary>
        /// hbu and hbw return the stored pointer, and hbv returns the slot address for out
        /// parameters. hby zeroes the slot and returns p.
        /// </summary>
        internal unsafe static ATL.me* hbu(ATL.md* p)
        {
            return ((ATL.me*)(*((long*)p)));
        }

        internal unsafe static IStream** hbv(ATL.md* p)
        {
            return ((IStream**)(p));
        }

        internal unsafe static IStream* hbw(ATL.md* p)
        {
            return ((IStream*)(*((long*)p)));
        }

        internal unsafe static ATL.mc* hby(ATL.mc* p)
        {
            *((long*)p) = 0;
            return p;
        }

        internal unsafe static void hbz(std.js* p)
        {
            hzz(((std.jr*)(p)));
        }

        /// <summary>
        /// Keeps only the low 16 bits of nIDTemplate before calling the ulong overload. For
        /// example, 65541 becomes 5.
        /// </summary>
        internal unsafe static int hcc(CDialog* p, uint nIDTemplate, CWnd* pParentWnd)
        {
            return hcc(p, ((ulong)(((ushort)(nIDTemplate)))), pParentWnd);
        }

        /// <summary>
        /// Always reports TRUE and ignores both arguments.
        /// </summary>
        internal unsafe static int hck(CSyncObject* p, int A_0, int* A_1)
        {
            return 1/*TRUE*/;
        }

        /// <summary>
        /// Returns iae(p) as an int; lpCreateStruct is not used.
        /// </summary>
        internal unsafe static int hcr(CWnd* p, tagCREATESTRUCTW* lpCreateStruct)
        {
            return ((int)(iae(p)));
        }

        internal unsafe static int MessageBox(HWND__* hWnd, char* lpText, char* lpCaption, uint uType)
        { return MessageBoxW(hWnd, lpText, lpCaption, uType); }

        /// <summary>
        /// True when the wrapper holds a BSTR; pszSrc is ignored because ftt only tests for null.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal unsafe static bool hcu(ATL.CComBSTR* p, char* pszSrc)
        { return (!ftt(p, pszSrc) ? ((byte)(1)) : ((byte)(0))) != 0; }

        internal static void hcy()
        {
        }

        internal unsafe static tagRECT* hdf(CRect* p)
        {
            return ((tagRECT*)(p));
        }

        internal unsafe static long SendMessage(HWND__* hWnd, uint Msg, ulong wParam, long lParam)
        { return SendMessageW(hWnd, Msg, wParam, lParam); }

        internal unsafe static void hdr(CWnd* p, CDataExchange* pDX)
        {
        }

        /// <summary>
        /// Compares the two BSTRs with VarBstrCmp. The result is true only when it returns 1, which
        /// VarBstrCmp uses for equal strings.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal unsafe static bool ftt(ATL.CComBSTR* p, ATL.CComBSTR* bstrSrc)
        { return ((VarBstrCmp(*((long*)p), *((long*)bstrSrc), 1024, 0) == 1) ? ((byte)(1)) : ((byte)(0))) != 0; }

        internal unsafe static char* wcsrchr(char* _String, [MarshalAs(UnmanagedType.U2)] char _C)
        { return ipz(_String, _C); }

        internal unsafe static char* wcschr(char* _String, [MarshalAs(UnmanagedType.U2)] char _C)
        { return iqa(_String, _C); }

        /// <summary>
        /// True when the wrapper holds a non-null BSTR. nNull is ignored.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal unsafe static bool hcu(ATL.CComBSTR* p, int nNull)
        { return (((*((long*)p) == 0) ? ((byte)(1)) : ((byte)(0))) == 0 ? ((byte)(1)) : ((byte)(0))) != 0; }

        internal unsafe static uint FormatMessage(uint dwFlags, void* lpSource, uint dwMessageId, uint dwLanguageId, char* lpBuffer, uint nSize, sbyte** Arguments)
        { return FormatMessageW(dwFlags, lpSource, dwMessageId, dwLanguageId, lpBuffer, nSize, Arguments); }

        /// <summary>
        /// Copies the source BSTR into p through hdw. A negative HRESULT goes to elm before p is
        /// returned.
        /// </summary>
        internal unsafe static ATL.CComBSTR* hdx(ATL.CComBSTR* p, ATL.CComBSTR* bstrSrc)
        {
            int hr = hdw(p, *((long*)bstrSrc));
            if (((hr) < 0))
            {
                elm(hr);
            }
            return p;
        }

        internal unsafe static uint hea(ATL.CComBSTR* p)
        {
            return SysStringLen(*((long*)p));
        }

        /// <summary>
        /// Finds the string-table bundle that holds id. Each bundle holds 16 strings and bundle
        /// numbers start at 1, so id 35 gives (35 &gt;&gt; 4) + 1 = 3. Returns null when the bundle
        /// is missing.
        /// </summary>
        internal unsafe static ATL.ATLSTRINGRESOURCEIMAGE* hec(HINSTANCE__* hInstance, uint id)
        {
            HRSRC__* hrsrcBundle = FindResourceW(hInstance, ((ulong)(((ushort)((((id >> 4) & 65535) + 1))))), ((ulong)(((ushort)(6/*StringTableResID*/)))));
            if ((hrsrcBundle == null))
            {
                return null;
            }
            return heb(hInstance, hrsrcBundle, id);
        }

        /// <summary>
        /// Move assignment: p takes over src's BSTR, its old string is freed, and src is nulled.
        /// When both already hold the same pointer, nothing changes, which keeps self-assignment
        /// from freeing the string.
        /// </summary>
        internal unsafe static ATL.CComBSTR* ipy(ATL.CComBSTR* p, ATL.CComBSTR* src)
        {
            ulong bstrOld = ((ulong)(*((long*)p)));
            if ((((long)(bstrOld)) != *((long*)src)))
            {
                SysFreeString(bstrOld);
                *((long*)p) = *((long*)src);
                *((long*)src) = 0/*NULL*/;
            }
            return p;
        }

        internal unsafe static void IsolationAwareReleaseActCtx(void* hActCtx)
        {
            ReleaseActCtx(hActCtx);
        }

        /// <summary>
        /// Runs RawDllMain with the attach reason and null handles, then returns p. hem runs it
        /// with the detach reason.
        /// </summary>
        internal unsafe static PostRawDllMain* hek(PostRawDllMain* p)
        {
            RawDllMain((void*)0, (/*DLL_PROCESS_ATTACH*/1), ((void*)0));
            return p;
        }

        internal unsafe static void hem()
        {
            RawDllMain((void*)0, (/*DLL_PROCESS_DETACH*/0), ((void*)0));
        }

        /// <summary>
        /// Throws an exception carrying both the original load failure and the exception raised
        /// while cleaning up after it.
        /// </summary>
        internal static void hen(System.Exception innerException, System.Exception nestedException)
        {
            throw new b.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
        }

        internal static void heo(string errorMessage)
        {
            throw new b.ModuleLoadException(errorMessage);
        }

        internal static void heo(string errorMessage, System.Exception innerException)
        {
            throw new b.ModuleLoadException(errorMessage, innerException);
        }

        /// <summary>
        /// Adds the handler to the module uninitializer's list so that it runs when the module
        /// unloads.
        /// </summary>
        internal static void hep(EventHandler handler)
        {
            b.ModuleUninitializer._ModuleUninitializer.AddHandler((handler));
        }

        /// <summary>
        /// True only when the recorded DllMain reason is greater than 1, so it is false for both
        /// reason values 0 and 1.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal static bool __scrt_is_safe_for_managed_code()
        {
            return (((__scrt_native_dllmain_reason > ((uint)(1/*DLL_PROCESS_ATTACH*/)))) ? ((byte)(1)) : ((byte)(0))) != 0;
        }

        /// <summary>
        /// Keeps a boxed value alive and always reports success; cookie is unused.
        /// </summary>
        [System.Security.SecuritySafeCritical()]
        internal unsafe static int het(void* cookie)
        {
            System.GC.KeepAlive(int.MaxValue);
            return 0; // success
        }

        /// <summary>
        /// True when heu holds and efd is clear, or when hev holds, efj is clear and the native
        /// startup state is 0.
        /// </summary>
        [System.Security.SecuritySafeCritical()]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static bool hew()
        {
            return (((heu() && !efd) || (hev() && (!efj && (((int)__scrt_current_native_startup_state) == 0)))) ? ((byte)(1)) : ((byte)(0))) != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        internal static bool hex()
        {
            return ((efb) ? ((byte)(1)) : ((byte)(0))) != 0;
        }

        /// <summary>
        /// hez through hff each reset one static to zero or false. hfa resets eew, which lets hfq
        /// run its cleanup again.
        /// </summary>
        internal static void hez()
        {
            eff = 0;
        }

        internal static void hfa()
        {
            eew = 0;
        }

        internal static void hfb()
        {
            efh = (false) ;
        }

        internal static void hfc()
        {
            efi = ((b.Progress) 0) ;
        }

        internal static void hfd()
        {
            eey = ((b.Progress) 0) ;
        }

        internal static void hfe()
        {
            efk = ((b.Progress) 0) ;
        }

        internal static void hff()
        {
            efa = ((b.Progress) 0) ;
        }

        /// <summary>
        /// Puts the failure message into the handle slot before calling hey, so an exception from
        /// hey is reported with this message.
        /// </summary>
        [System.Security.SecuritySafeCritical()]
        internal unsafe static void hfh(b.LanguageSupport* p)
        {
            hfw(((mp*)(p)), "The C++ module failed to load while attempting to initialize the default appdomain.\n");
            hey();
        }

        /// <summary>
        /// Sets the registration failure message, then registers hfq as the unload handler.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough()]
        [System.Security.SecurityCritical()]
        internal unsafe static void hfl(b.LanguageSupport* p)
        {
            hfw(((mp*)(p)), "The C++ module failed to load during registration for the unload events.\n");
            hep(new EventHandler(hfq));
        }

        [System.Security.SecurityCritical()]
        internal static void hfn()
        {
            _app_exit_callback();
        }

        /// <summary>
        /// Runs the exit callback and clears efd. _cexit runs only when efg is set, and that path
        /// also resets the startup state and efg. efj is cleared in every case.
        /// </summary>
        [System.Security.SecurityCritical()]
        internal unsafe static int hfo(void* cookie)
        {
            _exit_callback();
            efd = (false) ;
            if ((efg)) {
                {
                    _cexit();
                    __scrt_current_native_startup_state = ((__scrt_native_startup_state) 0) ;
                    efg = (false) ;
                }
            }
            efj = (false) ;
            return 0; // success
        }

        /// <summary>
        /// Unload handler.
        /// </summary>
        [System.Security.SecurityCritical()]
        [System.Runtime.ConstrainedExecution.PrePrepareMethod()]
        [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
        internal static void hfq(object A_0, EventArgs A_1)
        {
            // The cleanup runs only when eff is nonzero and this call is the one that swaps eew
            // from 0 to 1, so repeated unload events clean up once until hfa resets eew.
            if (((eff != 0) && ((System.Threading.Interlocked.Exchange(ref eew, 1) == 0))))
            {
                // efe counts loads. hfn always runs, but hfp runs only when this decrement brings
                // the count to zero.
                bool fLastRef = (System.Threading.Interlocked.Decrement(ref(efe)) == 0);
                hfn();
                if ((fLastRef))
                {
                    hfp();
                }
            }
        }

        /// <summary>
        /// Undoes the reference taken in hfu after a load failure. If the cleanup itself throws,
        /// hen throws an exception that wraps both innerException and the new failure, so the
        /// caller's next step is not reached.
        /// </summary>
        [System.Security.SecurityCritical()]
        [System.Diagnostics.DebuggerStepThrough()]
        [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
        internal unsafe static void hfr(b.LanguageSupport* p, Exception innerException)
        {
            try
            {
                bool fLastRef = (System.Threading.Interlocked.Decrement(ref(efe)) == 0);
                hfn();
                if ((fLastRef))
                {
                    hfp();
                }
            }
            catch (Exception ex)
            {
                hen(innerException, ex);
            }
            catch
            {
                hen(innerException, null);
            }
        }

        /// <summary>
        /// hfs initializes the message slot through hfy and returns p; hft frees it through hfx.
        /// </summary>
        [System.Security.SecurityCritical()]
        internal unsafe static b.LanguageSupport* hfs(b.LanguageSupport* p)
        {
            hfy(((mp*)(p)));
            return p;
        }

        [System.Security.SecurityCritical()]
        internal unsafe static void hft(b.LanguageSupport* p)
        {
            hfx(((mp*)(p)));
        }

        /// <summary>
        /// Initializes the module and turns any failure into a module-load exception that carries
        /// the message currently in the slot.
        /// </summary>
        [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
        [System.Security.SecurityCritical()]
        [System.Diagnostics.DebuggerStepThrough()]
        internal unsafe static void hfu(b.LanguageSupport* p)
        {
            bool isFirtTime = false;
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                hfw(((mp*)(p)), "The C++ module failed to load.\n");
                // The increment sits in a finally block inside a constrained region, so it cannot
                // be cut short. isFirtTime records that it happened, which tells the catch blocks
                // whether hfr must undo it.
                System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                }
                finally
                {
                    System.Threading.Interlocked.Increment(ref(efe));
                    isFirtTime = true;
                }
                // hfm can overwrite the slot message through hfw, so a later failure reports the
                // most recent stage.
                hfm(p);
            }
            catch (Exception ex)
            {
                if ((isFirtTime))
                {
                    hfr(p, ex);
                }
                // If hfr throws through hen, this line is never reached and the nested-exception
                // error is raised instead.
                heo(hfv(((mp*)(p))), ex);
            }
            catch
            {
                if ((isFirtTime))
                {
                    hfr(p, null);
                }
                heo(hfv(((mp*)(p))), null);
            }
        }

        /// <summary>
        /// hfv reads the message string from the GCHandle in the slot. hfw replaces the target, and
        /// hfx frees the handle and zeroes the slot.
        /// </summary>
        [System.Security.SecuritySafeCritical()]
        internal unsafe static string hfv(mp* p)
        {
            IntPtr ptr = new IntPtr(*((long*)p));
            System.Runtime.InteropServices.GCHandle gcHandle = ((System.Runtime.InteropServices.GCHandle)(ptr));
            return ((string)(gcHandle.Target));
        }

        [System.Diagnostics.DebuggerStepThrough()]
        [System.Security.SecurityCritical()]
        internal unsafe static mp* hfw(mp* p, string t)
        {
            IntPtr ptr = new IntPtr(*((long*)p));
            System.Runtime.InteropServices.GCHandle gcHandle = ((System.Runtime.InteropServices.GCHandle)(ptr));
            gcHandle.Target = t;
            return p;
        }

        [System.Diagnostics.DebuggerStepThrough()]
        [System.Security.SecurityCritical()]
        internal unsafe static void hfx(mp* p)
        {
            IntPtr ptr = new IntPtr(*((long*)p));
            System.Runtime.InteropServices.GCHandle gcHandle = ((System.Runtime.InteropServices.GCHandle)(ptr));
            gcHandle.Free();
            *((long*)p) = ((long)(System.IntPtr.Zero));
        }
    }
}
