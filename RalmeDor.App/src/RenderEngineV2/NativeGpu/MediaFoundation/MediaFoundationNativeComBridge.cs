/*
 * Calls Media Foundation directly: flat exports from mfplat.dll and mfreadwrite.dll create
 * objects, and each interface method is reached by reading a function pointer from the object's
 * vtable at a fixed slot and invoking it as a stdcall delegate. A public wrapper first resolves
 * its object argument to a raw pointer through RequireNativePointer and TryGetNativePointer. It
 * then fetches the slot with ReadVTableFunction and hands the HRESULT to ThrowIfFailed. Objects
 * created or returned here come back as MediaFoundationComObject wrappers marked as owning their
 * pointer. Media Foundation expects Startup before the creation calls, and a sink writer is driven
 * by adding a stream, setting its input type, beginning writing, writing samples and finalizing.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RalmeDor.App.RenderEngineV2.NativeGpu.MediaFoundation
{
    internal static class MediaFoundationNativeComBridge
    {
        /// <summary>
        /// Passed unchanged as the version argument of MFStartup, with MFStartupFull, zero, as the
        /// flags argument.
        /// </summary>
        private const int MFVersion = 0x00020070;
        private const int MFStartupFull = 0;

        /// <summary>
        /// Zero-based slot numbers into each interface's vtable. ReadVTableFunction multiplies a
        /// slot by IntPtr.Size, so in a 64-bit process slot 21 is read at byte offset 168. A wrong
        /// number calls a different method with mismatched arguments, so each must match the
        /// interface layout.
        /// </summary>
        private const int IMFAttributes_SetUInt32 = 21;
        private const int IMFAttributes_SetUInt64 = 22;
        private const int IMFAttributes_SetGuid = 24;
        private const int IMFAttributes_SetUnknown = 27;

        private const int IMFSinkWriter_AddStream = 3;
        private const int IMFSinkWriter_SetInputMediaType = 4;
        private const int IMFSinkWriter_BeginWriting = 5;
        private const int IMFSinkWriter_WriteSample = 6;
        private const int IMFSinkWriter_Finalize = 11;

        private const int IMFSourceReader_SetStreamSelection = 4;
        private const int IMFSourceReader_SetCurrentMediaType = 7;
        private const int IMFSourceReader_SetCurrentPosition = 8;
        private const int IMFSourceReader_ReadSample = 9;

        private const int IMFMediaBuffer_Lock = 3;
        private const int IMFMediaBuffer_Unlock = 4;
        private const int IMFMediaBuffer_SetCurrentLength = 6;

        /// <summary>
        /// The sample interface inherits the attribute methods, so its own slots come after them
        /// and start high.
        /// </summary>
        private const int IMFSample_GetSampleTime = 35;
        private const int IMFSample_SetSampleTime = 36;
        private const int IMFSample_SetSampleDuration = 38;
        private const int IMFSample_GetBufferCount = 39;
        private const int IMFSample_GetBufferByIndex = 40;
        private const int IMFSample_ConvertToContiguousBuffer = 41;
        private const int IMFSample_AddBuffer = 42;
        private const int IMFAttributes_GetUInt64 = 8;
        private const int IMFSourceReader_GetNativeMediaType = 5;

        /// <summary>
        /// Passed as the stream index to ReadSample, so the reader reads its first video stream
        /// rather than a numbered one.
        /// </summary>
        private const int SourceReaderFirstVideoStream = -4;
        /// <summary>
        /// Bit tested in the stream flags returned by ReadSample: flags 3 give 3 &amp; 2 = 2, so
        /// endOfStream becomes true, while flags 1 give 0.
        /// </summary>
        private const int SourceReaderEndOfStreamFlag = 2;

        /// <summary>
        /// ExactSpelling binds to the export name as written, without looking for A or W suffixed
        /// variants.
        /// </summary>
        [DllImport("mfplat.dll", ExactSpelling = true)]
        private static extern int MFStartup(int version, int flags);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        private static extern int MFCreateMediaType(out IntPtr ppMFType);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        private static extern int MFCreateAttributes(out IntPtr ppMFAttributes, int cInitialSize);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        private static extern int MFCreateSample(out IntPtr ppIMFSample);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        private static extern int MFCreateMemoryBuffer(int cbMaxLength, out IntPtr ppBuffer);

        /// <summary>
        /// The path is marshalled as a UTF-16 string.
        /// </summary>
        [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int MFCreateSinkWriterFromURL(
            [MarshalAs(UnmanagedType.LPWStr)] string pwszOutputURL,
            IntPtr pByteStream,
            IntPtr pAttributes,
            out IntPtr ppSinkWriter);

        [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int MFCreateSourceReaderFromURL(
            [MarshalAs(UnmanagedType.LPWStr)] string pwszURL,
            IntPtr pAttributes,
            out IntPtr ppSourceReader);

        /// <summary>
        /// A negative HRESULT from MFStartup becomes an InvalidOperationException that names
        /// MFStartup.
        /// </summary>
        public static void Startup()
        {
            ThrowIfFailed(MFStartup(MFVersion, MFStartupFull), "MFStartup");
        }

        public static MediaFoundationComObject CreateMediaType()
        {
            ThrowIfFailed(MFCreateMediaType(out IntPtr ptr), "MFCreateMediaType");
            return new MediaFoundationComObject(ptr, "IMFMediaType", ownsPointer: true);
        }

        /// <summary>
        /// A capacity of zero or below is raised to 1, so CreateAttributes(0) still asks for a
        /// one-entry store.
        /// </summary>
        public static MediaFoundationComObject CreateAttributes(int capacity)
        {
            ThrowIfFailed(MFCreateAttributes(out IntPtr ptr, Math.Max(1, capacity)), "MFCreateAttributes");
            return new MediaFoundationComObject(ptr, "IMFAttributes", ownsPointer: true);
        }

        public static MediaFoundationComObject CreateSample()
        {
            ThrowIfFailed(MFCreateSample(out IntPtr ptr), "MFCreateSample");
            return new MediaFoundationComObject(ptr, "IMFSample", ownsPointer: true);
        }

        /// <summary>
        /// Sizes of zero or below become 1 byte, so a zero-length request still yields a buffer
        /// object instead of a failure.
        /// </summary>
        public static MediaFoundationComObject CreateMemoryBuffer(int bytes)
        {
            ThrowIfFailed(MFCreateMemoryBuffer(Math.Max(1, bytes), out IntPtr ptr), "MFCreateMemoryBuffer");
            return new MediaFoundationComObject(ptr, "IMFMediaBuffer", ownsPointer: true);
        }

        /// <summary>
        /// No byte stream is passed, so the writer opens the file at outputPath itself. attributes
        /// may be null or anything TryGetNativePointer can resolve; a value that resolves to
        /// nothing is passed as a zero pointer rather than raising an error.
        /// </summary>
        public static MediaFoundationComObject CreateSinkWriter(string outputPath, object attributes)
        {
            ThrowIfFailed(
                MFCreateSinkWriterFromURL(
                    outputPath,
                    IntPtr.Zero,
                    TryGetNativePointer(attributes),
                    out IntPtr ptr),
                "MFCreateSinkWriterFromURL");

            return new MediaFoundationComObject(ptr, "IMFSinkWriter", ownsPointer: true);
        }

        /// <summary>
        /// As in CreateSinkWriter, an attributes value that resolves to no pointer is passed as
        /// zero, so the reader is created without extra settings.
        /// </summary>
        public static MediaFoundationComObject CreateSourceReaderFromUrl(string path, object attributes)
        {
            ThrowIfFailed(
                MFCreateSourceReaderFromURL(
                    path,
                    TryGetNativePointer(attributes),
                    out IntPtr ptr),
                "MFCreateSourceReaderFromURL");

            return new MediaFoundationComObject(ptr, "IMFSourceReader", ownsPointer: true);
        }

        /// <summary>
        /// The native setter receives pointers to local copies of the key and the value.
        /// </summary>
        public static void AttributeSetGuid(object attributes, Guid key, Guid value)
        {
            IntPtr self = RequireNativePointer(attributes, "IMFAttributes.SetGUID");
            var fn = ReadVTableFunction<SetGuidDelegate>(self, IMFAttributes_SetGuid);
            Guid localKey = key;
            Guid localValue = value;
            ThrowIfFailed(fn(self, ref localKey, ref localValue), "IMFAttributes::SetGUID");
        }

        public static void AttributeSetUInt32(object attributes, Guid key, int value)
        {
            IntPtr self = RequireNativePointer(attributes, "IMFAttributes.SetUINT32");
            var fn = ReadVTableFunction<SetUInt32Delegate>(self, IMFAttributes_SetUInt32);
            Guid localKey = key;
            ThrowIfFailed(fn(self, ref localKey, value), "IMFAttributes::SetUINT32");
        }

        public static void AttributeSetUInt64(object attributes, Guid key, long value)
        {
            IntPtr self = RequireNativePointer(attributes, "IMFAttributes.SetUINT64");
            var fn = ReadVTableFunction<SetUInt64Delegate>(self, IMFAttributes_SetUInt64);
            Guid localKey = key;
            ThrowIfFailed(fn(self, ref localKey, value), "IMFAttributes::SetUINT64");
        }

        /// <summary>
        /// Never throws: an unresolvable object, a null vtable entry or any exception yields false.
        /// Any non-negative HRESULT counts as success, with value holding the native result.
        /// </summary>
        public static bool AttributeTryGetUInt64(object attributes, Guid key, out long value)
        {
            value = 0;

            try
            {
                IntPtr self = RequireNativePointer(attributes, "IMFAttributes.GetUINT64");
                var fn = ReadVTableFunction<GetUInt64Delegate>(self, IMFAttributes_GetUInt64);
                Guid localKey = key;
                int hr = fn(self, ref localKey, out value);
                return hr >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both the attribute store and the stored object must resolve to nonzero pointers. Only
        /// the raw pointer of unknown is passed on, and the managed wrapper passed in stays with
        /// the caller.
        /// </summary>
        public static void AttributeSetUnknown(object attributes, Guid key, object unknown)
        {
            IntPtr self = RequireNativePointer(attributes, "IMFAttributes.SetUnknown");
            IntPtr unknownPtr = RequireNativePointer(unknown, "IMFAttributes.SetUnknown value");
            var fn = ReadVTableFunction<SetUnknownDelegate>(self, IMFAttributes_SetUnknown);
            Guid localKey = key;
            ThrowIfFailed(fn(self, ref localKey, unknownPtr), "IMFAttributes::SetUnknown");
        }

        /// <summary>
        /// Returns the index the writer assigns to the new output stream;
        /// SinkWriterSetInputMediaType and SinkWriterWriteSample take that same index.
        /// </summary>
        public static int SinkWriterAddStream(object writer, object outputType)
        {
            IntPtr self = RequireNativePointer(writer, "IMFSinkWriter.AddStream");
            IntPtr mediaType = RequireNativePointer(outputType, "IMFSinkWriter.AddStream mediaType");
            var fn = ReadVTableFunction<AddStreamDelegate>(self, IMFSinkWriter_AddStream);

            int streamIndex = 0;
            ThrowIfFailed(fn(self, mediaType, out streamIndex), "IMFSinkWriter::AddStream");
            return streamIndex;
        }

        /// <summary>
        /// attributes is optional; null, or anything that does not resolve, goes to the native call
        /// as a zero pointer.
        /// </summary>
        public static void SinkWriterSetInputMediaType(object writer, int streamIndex, object inputType, object attributes = null)
        {
            IntPtr self = RequireNativePointer(writer, "IMFSinkWriter.SetInputMediaType");
            IntPtr mediaType = RequireNativePointer(inputType, "IMFSinkWriter.SetInputMediaType mediaType");
            var fn = ReadVTableFunction<SetInputMediaTypeDelegate>(self, IMFSinkWriter_SetInputMediaType);

            ThrowIfFailed(
                fn(self, streamIndex, mediaType, TryGetNativePointer(attributes)),
                "IMFSinkWriter::SetInputMediaType");
        }

        public static void SinkWriterBeginWriting(object writer)
        {
            IntPtr self = RequireNativePointer(writer, "IMFSinkWriter.BeginWriting");
            var fn = ReadVTableFunction<BeginWritingDelegate>(self, IMFSinkWriter_BeginWriting);
            ThrowIfFailed(fn(self), "IMFSinkWriter::BeginWriting");
        }

        /// <summary>
        /// sample is resolved by the same rules as any other object, so a wrapper, a boxed IntPtr
        /// or an object with a NativePointer member all work.
        /// </summary>
        public static void SinkWriterWriteSample(object writer, int streamIndex, object sample)
        {
            IntPtr self = RequireNativePointer(writer, "IMFSinkWriter.WriteSample");
            IntPtr samplePtr = RequireNativePointer(sample, "IMFSinkWriter.WriteSample sample");
            var fn = ReadVTableFunction<WriteSampleDelegate>(self, IMFSinkWriter_WriteSample);

            ThrowIfFailed(fn(self, streamIndex, samplePtr), "IMFSinkWriter::WriteSample");
        }

        /// <summary>
        /// Overload for callers that hold a raw sample pointer. It skips RequireNativePointer for
        /// the sample, so it checks for zero itself and throws with its own message.
        /// </summary>
        public static void SinkWriterWriteSample(object writer, int streamIndex, IntPtr samplePtr)
        {
            IntPtr self = RequireNativePointer(writer, "IMFSinkWriter.WriteSample");

            if (samplePtr == IntPtr.Zero)
            {
                throw new InvalidOperationException("IMFSample pointer is null.");
            }

            var fn = ReadVTableFunction<WriteSampleDelegate>(self, IMFSinkWriter_WriteSample);
            ThrowIfFailed(fn(self, streamIndex, samplePtr), "IMFSinkWriter::WriteSample");
        }

        /// <summary>
        /// Completes the output after the samples have been written; a failing HRESULT throws like
        /// the other calls.
        /// </summary>
        public static void SinkWriterFinalize(object writer)
        {
            IntPtr self = RequireNativePointer(writer, "IMFSinkWriter.Finalize");
            var fn = ReadVTableFunction<FinalizeDelegate>(self, IMFSinkWriter_Finalize);
            ThrowIfFailed(fn(self), "IMFSinkWriter::Finalize");
        }

        /// <summary>
        /// selected crosses to native code as a four-byte Win32 BOOL, as declared on the delegate.
        /// </summary>
        public static void SourceReaderSetStreamSelection(object reader, int streamIndex, bool selected)
        {
            IntPtr self = RequireNativePointer(reader, "IMFSourceReader.SetStreamSelection");
            var fn = ReadVTableFunction<SetStreamSelectionDelegate>(self, IMFSourceReader_SetStreamSelection);
            ThrowIfFailed(fn(self, streamIndex, selected), "IMFSourceReader::SetStreamSelection");
        }

        /// <summary>
        /// The reserved second argument is always passed as zero.
        /// </summary>
        public static void SourceReaderSetCurrentMediaType(object reader, int streamIndex, object mediaType)
        {
            IntPtr self = RequireNativePointer(reader, "IMFSourceReader.SetCurrentMediaType");
            IntPtr type = RequireNativePointer(mediaType, "IMFSourceReader.SetCurrentMediaType mediaType");
            var fn = ReadVTableFunction<SetCurrentMediaTypeDelegate>(self, IMFSourceReader_SetCurrentMediaType);
            ThrowIfFailed(fn(self, streamIndex, IntPtr.Zero, type), "IMFSourceReader::SetCurrentMediaType");
        }

        /// <summary>
        /// Returns one of the stream's native types by position. A success HRESULT that comes with
        /// a zero pointer is still treated as an error, and the returned wrapper owns the
        /// reference.
        /// </summary>
        public static MediaFoundationComObject SourceReaderGetNativeMediaType(object reader, int streamIndex, int mediaTypeIndex)
        {
            IntPtr self = RequireNativePointer(reader, "IMFSourceReader.GetNativeMediaType");
            var fn = ReadVTableFunction<GetNativeMediaTypeDelegate>(self, IMFSourceReader_GetNativeMediaType);

            ThrowIfFailed(
                fn(self, streamIndex, mediaTypeIndex, out IntPtr typePtr),
                "IMFSourceReader::GetNativeMediaType");

            if (typePtr == IntPtr.Zero)
            {
                throw new InvalidOperationException("IMFSourceReader::GetNativeMediaType returned null media type.");
            }

            return new MediaFoundationComObject(typePtr, "IMFMediaType.Native", ownsPointer: true);
        }

        /// <summary>
        /// position100Ns is wrapped in an 8-byte signed PROPVARIANT. The empty time-format GUID
        /// selects the reader's default format, which counts in 100-nanosecond units, so 10,000,000
        /// seeks to one second.
        /// </summary>
        public static void SourceReaderSetCurrentPosition(object reader, long position100Ns)
        {
            IntPtr self = RequireNativePointer(reader, "IMFSourceReader.SetCurrentPosition");
            var fn = ReadVTableFunction<SetCurrentPositionDelegate>(self, IMFSourceReader_SetCurrentPosition);

            Guid timeFormat = Guid.Empty;
            PropVariant pos = PropVariant.FromInt64(position100Ns);

            ThrowIfFailed(fn(self, ref timeFormat, ref pos), "IMFSourceReader::SetCurrentPosition");
        }

        /// <summary>
        /// Reads one sample from the first video stream with control flags 0 and reports outcomes
        /// through out parameters instead of throwing. Returns false with reason set on a failing
        /// HRESULT or any exception. Returns true even when no sample arrives; sample then stays
        /// null, and endOfStream and streamFlags carry the reader's report.
        /// </summary>
        public static bool SourceReaderReadSample(
            object reader,
            out MediaFoundationComObject sample,
            out bool endOfStream,
            out int streamFlags,
            out long timestamp,
            out string reason)
        {
            // The outputs are set first, so they are defined on every return path.
            sample = null;
            endOfStream = false;
            streamFlags = 0;
            timestamp = 0;
            reason = string.Empty;

            IntPtr sampleRaw = IntPtr.Zero;

            try
            {
                IntPtr self = RequireNativePointer(reader, "IMFSourceReader.ReadSample");
                var fn = ReadVTableFunction<ReadSampleDelegate>(self, IMFSourceReader_ReadSample);

                // The actual stream index is discarded, and timestamp receives the time the reader
                // reports for this read.
                int hr = fn(
                    self,
                    SourceReaderFirstVideoStream,
                    0,
                    out _,
                    out streamFlags,
                    out timestamp,
                    out sampleRaw);

                if (hr < 0)
                {
                    reason = FormatHResult(hr);
                    return false;
                }

                endOfStream =
                    (streamFlags & SourceReaderEndOfStreamFlag) != 0;

                // Success can come with a null sample, for example at end of stream, so only a
                // nonzero pointer is wrapped, and the caller's wrapper then owns that reference.
                if (sampleRaw != IntPtr.Zero)
                {
                    sample = new MediaFoundationComObject(sampleRaw, "IMFSample", ownsPointer: true);
                }

                return true;
            }
            catch (Exception ex)
            {
                // The pointer is nonzero here only if the native call returned a sample and an
                // exception followed before a wrapper took it; releasing it balances that
                // reference.
                if (sampleRaw != IntPtr.Zero)
                {
                    Marshal.Release(sampleRaw);
                }

                reason = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Resolution order: null gives zero, and a boxed IntPtr is returned as is. A
        /// MediaFoundationComObject gives its NativePointer. Otherwise reflection looks for an
        /// instance property, then a field, named NativePointer of any visibility; an object with a
        /// private IntPtr field of that name resolves at the last step. A member of another type,
        /// no member, or any exception ends in zero.
        /// </summary>
        public static IntPtr TryGetNativePointer(object value)
        {
            try
            {
                if (value == null)
                {
                    return IntPtr.Zero;
                }

                if (value is IntPtr ptr)
                {
                    return ptr;
                }

                if (value is MediaFoundationComObject managed)
                {
                    return managed.NativePointer;
                }

                var type = value.GetType();

                object propValue =
                    type.GetProperty("NativePointer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(value);

                if (propValue is IntPtr propPtr)
                {
                    return propPtr;
                }

                object fieldValue =
                    type.GetField("NativePointer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(value);

                if (fieldValue is IntPtr fieldPtr)
                {
                    return fieldPtr;
                }
            }
            catch
            {
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Turns the zero from TryGetNativePointer into an InvalidOperationException whose message
        /// starts with operation, so each failure names the COM call that needed the pointer.
        /// </summary>
        public static IntPtr RequireNativePointer(object value, string operation)
        {
            IntPtr ptr = TryGetNativePointer(value);

            if (ptr == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    operation + " requires a valid native COM pointer.");
            }

            return ptr;
        }

        /// <summary>
        /// The first pointer-sized value of a COM object is its vtable address. The function is
        /// read from byte offset IntPtr.Size * index, so index 6 in a 64-bit process reads offset
        /// 48. Nothing checks the delegate type T against the native signature, so it must match
        /// exactly.
        /// </summary>
        public static T ReadVTableFunction<T>(IntPtr instancePtr, int index) where T : Delegate
        {
            if (instancePtr == IntPtr.Zero)
            {
                throw new InvalidOperationException("COM instance pointer is null.");
            }

            IntPtr vtable = Marshal.ReadIntPtr(instancePtr);

            if (vtable == IntPtr.Zero)
            {
                throw new InvalidOperationException("COM vtable pointer is null.");
            }

            IntPtr function = Marshal.ReadIntPtr(vtable, IntPtr.Size * index);

            if (function == IntPtr.Zero)
            {
                throw new InvalidOperationException("COM vtable function pointer is null at index " + index + ".");
            }

            return Marshal.GetDelegateForFunctionPointer<T>(function);
        }

        /// <summary>
        /// Wraps a raw pointer with ownership, or returns null for zero so callers can test the
        /// result instead of catching an exception.
        /// </summary>
        public static object TryCreateWrapper(string shortName, IntPtr nativePointer)
        {
            if (nativePointer == IntPtr.Zero)
            {
                return null;
            }

            return new MediaFoundationComObject(nativePointer, shortName, ownsPointer: true);
        }

        /// <summary>
        /// Any non-negative HRESULT passes, including success codes other than zero. A negative one
        /// throws with the code in eight hex digits, so -1 appears as HRESULT=0xFFFFFFFF, followed
        /// by the runtime's message for that code or by nothing.
        /// </summary>
        public static void ThrowIfFailed(int hr, string operation)
        {
            if (hr >= 0)
            {
                return;
            }

            string genericMessage = Marshal.GetExceptionForHR(hr)?.Message ?? string.Empty;

            throw new InvalidOperationException(
                operation +
                " failed HRESULT=0x" + hr.ToString("X8") +
                " " + genericMessage);
        }

        /// <summary>
        /// Builds the same text as ThrowIfFailed without the operation name; SourceReaderReadSample
        /// uses it as its failure reason.
        /// </summary>
        public static string FormatHResult(int hr)
        {
            string genericMessage = Marshal.GetExceptionForHR(hr)?.Message ?? string.Empty;
            return "HRESULT=0x" + hr.ToString("X8") + " " + genericMessage;
        }

        /// <summary>
        /// Adds buffer to the sample; both arguments must resolve to nonzero pointers.
        /// </summary>
        public static void SampleAddBuffer(object sample, object buffer)
        {
            IntPtr self = RequireNativePointer(sample, "IMFSample.AddBuffer");
            IntPtr b = RequireNativePointer(buffer, "IMFSample.AddBuffer buffer");
            var fn = ReadVTableFunction<SampleAddBufferDelegate>(self, IMFSample_AddBuffer);
            ThrowIfFailed(fn(self, b), "IMFSample::AddBuffer");
        }

        /// <summary>
        /// The time is passed through unconverted, so callers supply Media Foundation's
        /// 100-nanosecond units; SampleSetDuration works the same way.
        /// </summary>
        public static void SampleSetTime(object sample, long sampleTime)
        {
            IntPtr self = RequireNativePointer(sample, "IMFSample.SetSampleTime");
            var fn = ReadVTableFunction<SampleSetSampleTimeDelegate>(self, IMFSample_SetSampleTime);
            ThrowIfFailed(fn(self, sampleTime), "IMFSample::SetSampleTime");
        }

        public static void SampleSetDuration(object sample, long duration)
        {
            IntPtr self = RequireNativePointer(sample, "IMFSample.SetSampleDuration");
            var fn = ReadVTableFunction<SampleSetSampleDurationDelegate>(self, IMFSample_SetSampleDuration);
            ThrowIfFailed(fn(self, duration), "IMFSample::SetSampleDuration");
        }

        public static long SampleGetTime(object sample)
        {
            IntPtr self = RequireNativePointer(sample, "IMFSample.GetSampleTime");
            var fn = ReadVTableFunction<SampleGetSampleTimeDelegate>(self, IMFSample_GetSampleTime);
            ThrowIfFailed(fn(self, out long t), "IMFSample::GetSampleTime");
            return t;
        }

        public static int SampleGetBufferCount(object sample)
        {
            IntPtr self = RequireNativePointer(sample, "IMFSample.GetBufferCount");
            var fn = ReadVTableFunction<SampleGetBufferCountDelegate>(self, IMFSample_GetBufferCount);
            ThrowIfFailed(fn(self, out int cnt), "IMFSample::GetBufferCount");
            return cnt;
        }

        /// <summary>
        /// Valid indexes run from 0 to SampleGetBufferCount minus one, and the returned wrapper
        /// owns the buffer reference.
        /// </summary>
        public static MediaFoundationComObject SampleGetBufferByIndex(object sample, int index)
        {
            IntPtr self = RequireNativePointer(sample, "IMFSample.GetBufferByIndex");
            var fn = ReadVTableFunction<SampleGetBufferByIndexDelegate>(self, IMFSample_GetBufferByIndex);
            ThrowIfFailed(fn(self, index, out IntPtr buf), "IMFSample::GetBufferByIndex");
            return new MediaFoundationComObject(buf, "IMFMediaBuffer", ownsPointer: true);
        }

        /// <summary>
        /// Returns a single buffer that holds all of the sample's data, wrapped so that the wrapper
        /// owns the returned reference.
        /// </summary>
        public static MediaFoundationComObject SampleConvertToContiguousBuffer(object sample)
        {
            IntPtr self = RequireNativePointer(sample, "IMFSample.ConvertToContiguousBuffer");
            var fn = ReadVTableFunction<SampleConvertToContiguousBufferDelegate>(self, IMFSample_ConvertToContiguousBuffer);
            ThrowIfFailed(fn(self, out IntPtr buf), "IMFSample::ConvertToContiguousBuffer");
            return new MediaFoundationComObject(buf, "IMFMediaBuffer", ownsPointer: true);
        }

        /// <summary>
        /// Locks the buffer and returns its data pointer with the maximum and current lengths.
        /// DataPointer is usable only until UnlockMediaBuffer is called on the same buffer, and the
        /// returned struct never unlocks it.
        /// </summary>
        public static LockedMediaBuffer LockMediaBuffer(object buffer)
        {
            IntPtr self = RequireNativePointer(buffer, "IMFMediaBuffer.Lock");
            var fn = ReadVTableFunction<BufferLockDelegate>(self, IMFMediaBuffer_Lock);
            ThrowIfFailed(fn(self, out IntPtr data, out int maxLen, out int curLen), "IMFMediaBuffer::Lock");
            return new LockedMediaBuffer(self, data, maxLen, curLen);
        }

        public static void UnlockMediaBuffer(object buffer)
        {
            IntPtr self = RequireNativePointer(buffer, "IMFMediaBuffer.Unlock");
            var fn = ReadVTableFunction<BufferUnlockDelegate>(self, IMFMediaBuffer_Unlock);
            ThrowIfFailed(fn(self), "IMFMediaBuffer::Unlock");
        }

        /// <summary>
        /// Sets how many bytes of the buffer count as valid data, for example after writing through
        /// a locked DataPointer; length must not exceed the buffer's maximum length.
        /// </summary>
        public static void SetMediaBufferCurrentLength(object buffer, int length)
        {
            IntPtr self = RequireNativePointer(buffer, "IMFMediaBuffer.SetCurrentLength");
            var fn = ReadVTableFunction<SetCurrentLengthDelegate>(self, IMFMediaBuffer_SetCurrentLength);
            ThrowIfFailed(fn(self, length), "IMFMediaBuffer::SetCurrentLength");
        }

        /// <summary>
        /// Mirrors the native PROPVARIANT: a 2-byte type tag and three reserved words fill the
        /// first 8 bytes, and the value sits at offset 8. Only vt and hVal are set, and hVal2 stays
        /// zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PropVariant
        {
            public ushort vt;
            public ushort wReserved1;
            public ushort wReserved2;
            public ushort wReserved3;
            public long hVal;
            public long hVal2;

            public static PropVariant FromInt64(long value)
            {
                return new PropVariant
                {
                    vt = 20, // VT_I8
                    hVal = value
                };
            }
        }

        /// <summary>
        /// Snapshot of one Lock call: BufferPointer is the locked buffer and DataPointer its
        /// memory, with CurrentLength bytes valid out of MaxLength. It holds raw pointers only and
        /// neither owns nor releases them.
        /// </summary>
        public readonly struct LockedMediaBuffer
        {
            public LockedMediaBuffer(IntPtr bufferPointer, IntPtr dataPointer, int maxLength, int currentLength)
            {
                BufferPointer = bufferPointer;
                DataPointer = dataPointer;
                MaxLength = maxLength;
                CurrentLength = currentLength;
            }

            public IntPtr BufferPointer { get; }
            public IntPtr DataPointer { get; }
            public int MaxLength { get; }
            public int CurrentLength { get; }
        }

        /// <summary>
        /// Each delegate mirrors one vtable method: stdcall, the interface pointer first as the COM
        /// this argument, and the HRESULT returned as int.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int AddStreamDelegate(IntPtr self, 
            /* IMFMediaType* */ IntPtr mediaType, out int streamIndex);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int BeginWritingDelegate(IntPtr self);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int BufferLockDelegate(IntPtr self, out IntPtr data, out int maxLength, out int currentLength);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int BufferUnlockDelegate(IntPtr self);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int FinalizeDelegate(IntPtr self);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetNativeMediaTypeDelegate(IntPtr self, int streamIndex, int mediaTypeIndex, out IntPtr mediaType);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetUInt64Delegate(IntPtr self, ref Guid key, out long value);

        /// <summary>
        /// SourceReaderReadSample always passes 0 for controlFlags and discards actualStreamIndex.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ReadSampleDelegate(
            IntPtr self,
            int streamIndex,
            int controlFlags,
            out int actualStreamIndex,
            out int streamFlags,
            out long timestamp,
            out IntPtr sample);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SampleAddBufferDelegate(IntPtr self, IntPtr buffer);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SampleConvertToContiguousBufferDelegate(IntPtr self, out IntPtr buffer);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SampleGetBufferByIndexDelegate(IntPtr self, int index, out IntPtr buffer);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SampleGetBufferCountDelegate(IntPtr self, out int count);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SampleGetSampleTimeDelegate(IntPtr self, out long sampleTime);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SampleSetSampleDurationDelegate(IntPtr self, long sampleDuration);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SampleSetSampleTimeDelegate(IntPtr self, long sampleTime);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SetCurrentLengthDelegate(IntPtr self, int length);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SetCurrentMediaTypeDelegate(IntPtr self, int streamIndex, IntPtr reserved, IntPtr mediaType);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SetCurrentPositionDelegate(IntPtr self, ref Guid guidTimeFormat, ref PropVariant position);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SetGuidDelegate(IntPtr self, ref Guid key, ref Guid value);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SetInputMediaTypeDelegate(IntPtr self, int streamIndex, 
            /* IMFMediaType* */ IntPtr mediaType, 
            /* IMFAttributes* */ IntPtr attrs);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SetStreamSelectionDelegate(IntPtr self, int streamIndex, 
            [MarshalAs(UnmanagedType.Bool)] bool selected);
        
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SetUInt32Delegate(IntPtr self, ref Guid key, int value);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SetUInt64Delegate(IntPtr self, ref Guid key, long value);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SetUnknownDelegate(IntPtr self, ref Guid key, IntPtr unknown);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int WriteSampleDelegate(IntPtr self, int streamIndex, 
            /* IMFSample* */ IntPtr sample);
    }
}
