/*
 * Builds a single player file by concatenating a playback stub, a CSV file and a frame file, then
 * appending a packed header that records where the CSV and frame data start and how long they are.
 * BuildPlayer fills that header from the input lengths, serialises it with MarshalStruct and
 * streams each input through CopyStream in the same order the offsets assume.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;


namespace Framealyzer.Internals
{
    class PlaybackBuilder
    {
        /// <summary>
        /// Pack = 1 removes padding, so the marshalled header is exactly 28 bytes: five 32-bit
        /// fields followed by one 64-bit field, in declaration order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct FILE_HEADER
        {
            public UInt32 MagicValue;
            public UInt32 Version;
            public UInt32 OffsetToCsv;
            public UInt32 CsvSize;
            public UInt32 OffsetToFrame;
            public UInt64 FrameSize;


        }

        /// <summary>
        /// Copies a struct's bytes into a new array by pinning the array so StructureToPtr can
        /// write through its address; the handle is freed once the copy is done.
        /// </summary>
        private static byte[] MarshalStruct(Object in_obj)
        {
            byte[] result = new byte[Marshal.SizeOf(in_obj)];
            
            GCHandle handle = GCHandle.Alloc(result, GCHandleType.Pinned);
            Marshal.StructureToPtr(in_obj, handle.AddrOfPinnedObject(), false);
            handle.Free();

            return result;
        }

        private static void CopyStream(Stream input, Stream output)
        {
            int actual;
            int total = 0;
            byte[] buffer = new byte[4096];
            // Read returns 0 only at end of stream, and each Write uses the count actually read,
            // so a short final chunk is written without padding.
            while ((actual = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += actual;
                output.Write(buffer, 0, actual);
            }
        }

        public static void BuildPlayer(string PlaybackStubPath, string CsvFilePath, string FrameFilePath, string PlayerPath)              
        {                                                                                                                                         
            FileStream PlaybackStubSourceStream = File.Open(PlaybackStubPath, FileMode.Open, FileAccess.Read, FileShare.Read);                     
            FileStream CsvFileSourceStream = File.Open(CsvFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);                                
            FileStream FrameFileSourceStream = File.Open(FrameFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);                            
                                                                                                                                                    
            FileStream PlayerStream = File.Open(PlayerPath, FileMode.Create);                                                                      


            FILE_HEADER hdr = new FILE_HEADER();
            hdr.MagicValue = 0x12344321;
            // The stub is copied first, starting at position 0, so its length is the CSV's offset;
            // e.g. a 1000-byte stub and a 200-byte CSV give OffsetToCsv 1000 and OffsetToFrame
            // 1200.
            hdr.OffsetToCsv = (uint)PlaybackStubSourceStream.Length;
            hdr.CsvSize = (uint)CsvFileSourceStream.Length;
            hdr.OffsetToFrame = hdr.OffsetToCsv + hdr.CsvSize;
            hdr.FrameSize = (ulong) FrameFileSourceStream.Length;

           

            byte[] footer = MarshalStruct(hdr);
            

            // This order must match the offsets set above; the header goes last, after the frame
            // data.
            CopyStream(PlaybackStubSourceStream, PlayerStream);
            CopyStream(CsvFileSourceStream, PlayerStream);
            CopyStream(FrameFileSourceStream, PlayerStream);
            PlayerStream.Write(footer, 0, footer.Count());
            

            PlayerStream.Close();
            FrameFileSourceStream.Close();
            CsvFileSourceStream.Close();
            PlaybackStubSourceStream.Close();
        }
        
    }
}
