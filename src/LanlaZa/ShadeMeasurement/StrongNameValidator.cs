/*
 * Checks that the running assembly carries the expected public key token and a valid strong-name
 * signature, and throws if either check fails. Validate picks one of two paths. On runtimes before
 * version 4 or on Mono, it calls the mscoree.dll export directly. Otherwise it reaches the same
 * verification through the CLR hosting COM interfaces: meta host, then runtime info, then the
 * strong-name interface. Both paths record any failure in an exception and rethrow it as a single
 * message naming the assembly.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace LanlaZa.ShadeMeasurement
{
    /// <summary>
    /// Holds no state; every member that does work is static, and instances serve no purpose.
    /// </summary>
    internal class StrongNameValidator
    {
        /// <summary>
        /// Direct P/Invoke used only by the legacy path. Both bools are marshalled as one byte to
        /// match the native signature, and wasVerified reports whether the check actually ran, not
        /// whether it passed.
        /// </summary>
        [DllImport("mscoree.dll", EntryPoint="StrongNameSignatureVerificationEx", CharSet=CharSet.Unicode)]
        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        internal static extern bool StrongNameSignatureVerificationEx(string filePath, [MarshalAs(UnmanagedType.U1)] bool forceVerification, [MarshalAs(UnmanagedType.U1)] ref bool wasVerified);

        [DebuggerStepThrough]
        [DebuggerNonUserCode]
        public StrongNameValidator()
        {
        }

        [DebuggerStepThrough, DebuggerNonUserCode]
        private static bool IsRunningOnMono()
        {
            // The Mono runtime defines the type Mono.Runtime, so finding it by name is enough to
            // detect Mono.
            return (Type.GetType("Mono.Runtime") != null);
        }

        [DebuggerStepThrough, DebuggerNonUserCode]
        internal static void Validate()
        {
            // Base64 form of the public key token this assembly must carry; both paths decode it
            // and compare it byte by byte with the running assembly's token.
            string expectedPublicKeyToken = "IV/bSTmdHW0=";
            // For example, Environment.Version 2.0.50727.x has Major 2 and takes the legacy path,
            // while 4.x on the Microsoft runtime takes the hosting path.
            if ((Environment.Version.Major < 4) || IsRunningOnMono())
            {
                ValidateViaLegacyApi(expectedPublicKeyToken);
            }
            else
            {
                StrongNameValidator.ClrHostingValidator.Validate(expectedPublicKeyToken);
            }
        }

        [DebuggerNonUserCode, DebuggerStepThrough]
        internal static void ValidateViaLegacyApi(string expectedPublicKeyToken)
        {
            // failure and isValid are kept apart: the try block throws on a mismatch, the catch
            // stores the exception, and the final check turns any non-valid outcome into one
            // combined exception.
            Exception failure = null;
            bool isValid = false;
            try
            {
                byte[] expectedToken;
                int index;
                // An empty or null token skips the token comparison; only the signature check
                // below then runs.
                if ((expectedPublicKeyToken != null) && (expectedPublicKeyToken.Length > 0))
                {
                    expectedToken = Convert.FromBase64String(expectedPublicKeyToken);
                    if (expectedToken != null)
                    {
                        byte[] publicKeyToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
                        // Compares only as many bytes as the expected token has. If the assembly's
                        // token is null or shorter, the resulting exception is caught below and
                        // reported as a validation failure.
                        for (index = 0; index < expectedToken.Length; index++)
                        {
                            if (expectedToken[index] != publicKeyToken[index])
                            {
                                throw new Exception("Public key mistmatch");
                            }
                        }
                    }
                }
                bool verified = false;
                string location = Assembly.GetExecutingAssembly().Location;
                // Location is empty for assemblies loaded from a byte array, because there is no
                // file to verify, so this case counts as passing.
                if ((location == null) || (location.Length == 0))
                {
                    isValid = true;
                }
                else
                {
                    // Passing true as forceVerification asks for the signature to be checked even
                    // where the runtime would otherwise skip it.
                    bool result = StrongNameSignatureVerificationEx(location, true, ref verified);
                    // The return value is trusted only when the native call reports that
                    // verification took place; otherwise the result is treated as a failure
                    // whatever it returned.
                    if (verified)
                    {
                        isValid = result;
                    }
                    else
                    {
                        isValid = false;
                    }
                    if (!isValid)
                    {
                        throw new Exception(string.Format("Verification via API failed. Verified = {0}, Return={1}, Location={2}", verified, result, location));
                    }
                }
            }
            catch (DllNotFoundException)
            {
                // If mscoree.dll cannot be loaded, the check counts as passed. Only this path does
                // so; the hosting path has no such exception.
                isValid = true;
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            if (!isValid)
            {
                // Message text is built here so both the token mismatch and the signature failure
                // end in the same exception type and prefix; this path also appends the inner
                // exception's type name.
                string message = "Strong name validation for the assembly '" + Assembly.GetExecutingAssembly().GetName().Name + "'  failed. Assembly not strong-named or is tampered. ";
                if (failure != null)
                {
                    message = message + failure.Message + " (" + failure.GetType().FullName + ")";
                }
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Runs the same checks as the legacy path, but obtains the strong-name service through
        /// CLRCreateInstance, then ICLRMetaHost.GetRuntime, then ICLRRuntimeInfo.GetInterface.
        /// </summary>
        private class ClrHostingValidator
        {
            /// <summary>
            /// Returns an HRESULT; zero means success, and instance then holds an interface pointer
            /// that the caller must release.
            /// </summary>
            [DllImport("mscoree.dll", EntryPoint="CLRCreateInstance")]
            [DebuggerStepThrough, DebuggerNonUserCode]
            private static extern int CLRCreateInstance(ref Guid classId, ref Guid interfaceId, ref IntPtr instance);

            [DebuggerNonUserCode, DebuggerStepThrough]
            public ClrHostingValidator()
            {
            }

            /// <summary>
            /// The three interface IDs below match the Guid attributes of IClrStrongName,
            /// IClrMetaHost and IClrRuntimeInfo; the two class IDs name the objects being created.
            /// They are static fields rather than constants because they are passed by ref.
            /// </summary>
            private static Guid ClsidClrStrongName = new Guid((uint) 0xb79b0acd, 0xf5cd, 0x409b, 0xb5, 0xa5, 0xa1, 0x62, 0x44, 0x61, 11, 0x92);
            private static Guid IidClrStrongName = new Guid((uint) 0x9fd93ccf, 0x3280, 0x4391, 0xb3, 0xa9, 150, 0xe1, 0xcd, 0xe7, 0x7c, 0x8d);
            private static Guid ClsidClrMetaHost = new Guid((uint) 0x9280188d, 0x0e8e, 0x4867, 0xb3, 12, 0x7f, 0xa8, 0x38, 0x84, 0xe8, 0xde);
            private static Guid IidClrMetaHost = new Guid((uint) 0xd332db9e, 0xb9b3, 0x4125, 0x82, 7, 0xa1, 0x48, 0x84, 0xf5, 50, 0x16);
            private static Guid IidClrRuntimeInfo = new Guid((uint) 0xbd39d1d2, 0xba2f, 0x486a, 0x89, 0xb0, 180, 0xb0, 0xcb, 0x46, 0x68, 0x91);

            [DebuggerNonUserCode, DebuggerStepThrough]
            internal static void Validate(string expectedPublicKeyToken)
            {
                // Unlike the legacy path, any exception here, including a missing mscoree.dll,
                // leaves isValid false and fails validation.
                bool isValid = false;
                Exception failure = null;
                try
                {
                    byte[] expectedToken;
                    int index;
                    if ((expectedPublicKeyToken != null) && (expectedPublicKeyToken.Length > 0))
                    {
                        expectedToken = Convert.FromBase64String(expectedPublicKeyToken);
                        if (expectedToken != null)
                        {
                            // Same byte-by-byte comparison as the legacy path; a null or shorter
                            // token throws and is reported through the catch.
                            byte[] publicKeyToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
                            for (index = 0; index < expectedToken.Length; index++)
                            {
                                if (expectedToken[index] != publicKeyToken[index])
                                {
                                    throw new Exception("Public Key mistmatch");
                                }
                            }
                        }
                    }
                    string location = Assembly.GetExecutingAssembly().Location;
                    if ((location == null) || (location.Length == 0))
                    {
                        isValid = true;
                    }
                    else
                    {
                        // VerifyStrongName returns false both for a bad signature and for any
                        // failure to reach the COM interfaces, so the two cases produce the same
                        // message.
                        isValid = VerifyStrongName(location);
                        if (!isValid)
                        {
                            throw new Exception("Verification via API failed.");
                        }
                    }
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
                if (!isValid)
                {
                    string message = "Strong name validation for the assembly '" + Assembly.GetExecutingAssembly().GetName().Name + "'  failed. Assembly not strong-named or is tampered. ";
                    if (failure != null)
                    {
                        message = message + failure.Message;
                    }
                    // Only the inner message is appended here, not its type name as the legacy
                    // path does.
                    throw new Exception(message);
                }
            }

            [DebuggerNonUserCode, DebuggerStepThrough]
            private static bool VerifyStrongName(string assemblyPath)
            {
                // Declared outside the try so the finally block can release whichever wrappers
                // were created before an early exit.
                IClrMetaHost metaHost = null;
                IClrRuntimeInfo runtimeInfo = null;
                IClrStrongName strongName = null;
                try
                {
                    IntPtr instance = IntPtr.Zero;
                    // Each step continues only when the HRESULT is zero and the returned pointer
                    // is non-null; any other outcome falls through to return false.
                    int result = CLRCreateInstance(ref ClsidClrMetaHost, ref IidClrMetaHost, ref instance);
                    if ((result == 0) && (instance != IntPtr.Zero))
                    {
                        // GetObjectForIUnknown gives the runtime callable wrapper its own
                        // reference, so the raw pointer's reference is released at once; the
                        // wrapper is released later in finally.
                        metaHost = Marshal.GetObjectForIUnknown(instance) as IClrMetaHost;
                        Marshal.Release(instance);
                        string version = Environment.Version.ToString();
                        // Turns the running version into the runtime name GetRuntime expects by
                        // dropping the last component. For example, "4.0.30319.42000" becomes
                        // "v4.0.30319".
                        version = "v" + version.Substring(0, version.LastIndexOf('.'));
                        // Reset before reuse so the non-null check after the call cannot see the
                        // previous, already released pointer.
                        instance = IntPtr.Zero;
                        result = metaHost.GetRuntime(version, ref IidClrRuntimeInfo, out instance);
                        if ((result == 0) && (instance != IntPtr.Zero))
                        {
                            runtimeInfo = Marshal.GetObjectForIUnknown(instance) as IClrRuntimeInfo;
                            Marshal.Release(instance);
                            instance = IntPtr.Zero;
                            // Requests the strong-name object from the runtime that was just
                            // selected, using the same class ID / interface ID pair pattern as
                            // CLRCreateInstance.
                            result = runtimeInfo.GetInterface(ref ClsidClrStrongName, ref IidClrStrongName, ref instance);
                            if ((result == 0) && (instance != IntPtr.Zero))
                            {
                                strongName = Marshal.GetObjectForIUnknown(instance) as IClrStrongName;
                                Marshal.Release(instance);
                                byte verified = 0;
                                // Passes 1 as forceVerification. Here the byte filled in by the
                                // call is used as the pass or fail result, and the HRESULT only
                                // says whether the call itself worked.
                                result = strongName.StrongNameSignatureVerificationEx(assemblyPath, 1, ref verified);
                                // A non-zero HRESULT means the call failed, so verified is not
                                // consulted and the method returns false.
                                if (result == 0)
                                {
                                    return (verified != 0);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Releases the wrappers in the reverse order of their creation; the release
                    // runs on the early return as well as on every failure path.
                    if (strongName != null)
                    {
                        Marshal.ReleaseComObject(strongName);
                        strongName = null;
                    }
                    if (runtimeInfo != null)
                    {
                        Marshal.ReleaseComObject(runtimeInfo);
                        runtimeInfo = null;
                    }
                    if (metaHost != null)
                    {
                        Marshal.ReleaseComObject(metaHost);
                        metaHost = null;
                    }
                }
                // Reached whenever any step above returned a non-zero HRESULT or a null pointer.
                return false;
            }

            /// <summary>
            /// Methods of a COM import interface map to vtable slots in the order they are
            /// declared, so every slot is listed. The parameterless members only hold positions and
            /// are never called; only StrongNameSignatureVerificationEx is used.
            /// </summary>
            [Guid("9FD93CCF-3280-4391-B3A9-96E1CDE77C8D"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface IClrStrongName
            {
                /// <summary>
                /// PreserveSig makes each method return the raw HRESULT as int instead of throwing,
                /// which is why callers compare results with zero.
                /// </summary>
                [DebuggerStepThrough, DebuggerNonUserCode, MethodImpl(MethodImplOptions.PreserveSig)]
                int GetHashFromAssemblyFile();

                [DebuggerNonUserCode, MethodImpl(MethodImplOptions.PreserveSig), DebuggerStepThrough]
                int GetHashFromAssemblyFileW();

                [DebuggerStepThrough, MethodImpl(MethodImplOptions.PreserveSig), DebuggerNonUserCode]
                int GetHashFromBlob();

                [MethodImpl(MethodImplOptions.PreserveSig), DebuggerStepThrough, DebuggerNonUserCode]
                int GetHashFromFile();

                [MethodImpl(MethodImplOptions.PreserveSig), DebuggerStepThrough, DebuggerNonUserCode]
                int GetHashFromFileW();

                [DebuggerStepThrough, DebuggerNonUserCode, MethodImpl(MethodImplOptions.PreserveSig)]
                int GetHashFromHandle();

                [DebuggerNonUserCode, DebuggerStepThrough, MethodImpl(MethodImplOptions.PreserveSig)]
                int StrongNameCompressedSize();

                [DebuggerNonUserCode, MethodImpl(MethodImplOptions.PreserveSig), DebuggerStepThrough]
                int StrongNameFreeBuffer();

                [DebuggerNonUserCode, DebuggerStepThrough, MethodImpl(MethodImplOptions.PreserveSig)]
                int StrongNameGetBlob();

                [DebuggerNonUserCode, DebuggerStepThrough, MethodImpl(MethodImplOptions.PreserveSig)]
                int StrongNameGetBlobFromImage();

                [MethodImpl(MethodImplOptions.PreserveSig), DebuggerStepThrough, DebuggerNonUserCode]
                int StrongNameGetPublicKey();

                [DebuggerNonUserCode, MethodImpl(MethodImplOptions.PreserveSig), DebuggerStepThrough]
                int StrongNameHashSize();

                [DebuggerStepThrough, MethodImpl(MethodImplOptions.PreserveSig), DebuggerNonUserCode]
                int StrongNameKeyDelete();

                [DebuggerNonUserCode, MethodImpl(MethodImplOptions.PreserveSig), DebuggerStepThrough]
                int StrongNameKeyGen();

                [DebuggerNonUserCode, DebuggerStepThrough, MethodImpl(MethodImplOptions.PreserveSig)]
                int StrongNameKeyGenEx();

                [DebuggerStepThrough, MethodImpl(MethodImplOptions.PreserveSig), DebuggerNonUserCode]
                int StrongNameKeyInstall();

                [MethodImpl(MethodImplOptions.PreserveSig), DebuggerStepThrough, DebuggerNonUserCode]
                int StrongNameSignatureGeneration();

                [MethodImpl(MethodImplOptions.PreserveSig), DebuggerStepThrough, DebuggerNonUserCode]
                int StrongNameSignatureGenerationEx();

                [DebuggerNonUserCode, DebuggerStepThrough, MethodImpl(MethodImplOptions.PreserveSig)]
                int StrongNameSignatureSize();

                [DebuggerStepThrough, MethodImpl(MethodImplOptions.PreserveSig), DebuggerNonUserCode]
                int StrongNameSignatureVerification();

                /// <summary>
                /// The bools are declared as bytes here, so callers pass 1 or 0 and test
                /// wasVerified against zero.
                /// </summary>
                [MethodImpl(MethodImplOptions.PreserveSig), DebuggerNonUserCode, DebuggerStepThrough]
                int StrongNameSignatureVerificationEx(string filePath, byte forceVerification, ref byte wasVerified);

                [MethodImpl(MethodImplOptions.PreserveSig), DebuggerNonUserCode, DebuggerStepThrough]
                int StrongNameSignatureVerificationFromImage();

                [DebuggerStepThrough, MethodImpl(MethodImplOptions.PreserveSig), DebuggerNonUserCode]
                int StrongNameTokenFromAssembly();

                [DebuggerStepThrough, DebuggerNonUserCode, MethodImpl(MethodImplOptions.PreserveSig)]
                int StrongNameTokenFromAssemblyEx();

                [DebuggerStepThrough, DebuggerNonUserCode, MethodImpl(MethodImplOptions.PreserveSig)]
                int StrongNameTokenFromPublicKey();
            }

            /// <summary>
            /// Slot order again follows the native interface. Only GetRuntime is called, and the
            /// remaining entries keep the vtable positions correct.
            /// </summary>
            [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("D332DB9E-B9B3-4125-8207-A14884F53216")]
            private interface IClrMetaHost
            {
                /// <summary>
                /// runtime receives a raw pointer to the interface named by interfaceId, which the
                /// caller wraps and then releases.
                /// </summary>
                [DebuggerNonUserCode, MethodImpl(MethodImplOptions.PreserveSig), DebuggerStepThrough]
                int GetRuntime(string version, ref Guid interfaceId, out IntPtr runtime);

                [DebuggerNonUserCode, MethodImpl(MethodImplOptions.PreserveSig), DebuggerStepThrough]
                int GetVersionFromFile(string filePath, StringBuilder buffer, ref uint bufferLength);

                [MethodImpl(MethodImplOptions.PreserveSig), DebuggerStepThrough, DebuggerNonUserCode]
                int EnumerateInstalledRuntimes();

                [DebuggerNonUserCode, DebuggerStepThrough, MethodImpl(MethodImplOptions.PreserveSig)]
                int EnumerateLoadedRuntimes();

                [MethodImpl(MethodImplOptions.PreserveSig), DebuggerNonUserCode, DebuggerStepThrough]
                int RequestRuntimeLoadedNotification();

                [DebuggerNonUserCode, DebuggerStepThrough, MethodImpl(MethodImplOptions.PreserveSig)]
                int QueryLegacyV2RuntimeBinding();

                [MethodImpl(MethodImplOptions.PreserveSig), DebuggerNonUserCode, DebuggerStepThrough]
                int ExitProcess();
            }

            /// <summary>
            /// Only GetInterface is called; the entries before it must keep their order so that it
            /// lands in the seventh slot.
            /// </summary>
            [Guid("BD39D1D2-BA2F-486a-89B0-B4B0CB466891"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComImport]
            private interface IClrRuntimeInfo
            {
                [MethodImpl(MethodImplOptions.PreserveSig), DebuggerNonUserCode, DebuggerStepThrough]
                int GetVersionString();

                [MethodImpl(MethodImplOptions.PreserveSig), DebuggerStepThrough, DebuggerNonUserCode]
                int GetRuntimeDirectory();

                [DebuggerStepThrough, MethodImpl(MethodImplOptions.PreserveSig), DebuggerNonUserCode]
                int IsLoaded();

                [DebuggerNonUserCode, MethodImpl(MethodImplOptions.PreserveSig), DebuggerStepThrough]
                int LoadErrorString();

                [MethodImpl(MethodImplOptions.PreserveSig), DebuggerNonUserCode, DebuggerStepThrough]
                int LoadLibrary();

                [DebuggerNonUserCode, MethodImpl(MethodImplOptions.PreserveSig), DebuggerStepThrough]
                int GetProcAddress();

                /// <summary>
                /// Fills instance with a pointer to the requested interface on the given class;
                /// zero HRESULT and a non-null pointer together mean success.
                /// </summary>
                [MethodImpl(MethodImplOptions.PreserveSig), DebuggerNonUserCode, DebuggerStepThrough]
                int GetInterface(ref Guid classId, ref Guid interfaceId, ref IntPtr instance);

                [MethodImpl(MethodImplOptions.PreserveSig), DebuggerNonUserCode, DebuggerStepThrough]
                int IsLoadable();

                [DebuggerStepThrough, MethodImpl(MethodImplOptions.PreserveSig), DebuggerNonUserCode]
                int SetDefaultStartupFlags();

                [MethodImpl(MethodImplOptions.PreserveSig), DebuggerStepThrough, DebuggerNonUserCode]
                int GetDefaultStartupFlags();

                [MethodImpl(MethodImplOptions.PreserveSig), DebuggerNonUserCode, DebuggerStepThrough]
                int BindAsLegacyV2Runtime();

                [DebuggerNonUserCode, DebuggerStepThrough, MethodImpl(MethodImplOptions.PreserveSig)]
                int IsStarted();
            }
        }
    }
}
