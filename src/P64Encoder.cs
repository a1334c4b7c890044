using System.Net.Sockets;

namespace CyleNia.ServerConnection
{
    /// <summary>
    /// I want to use zlib64.  And I want the option to talk over HTTP.  I want both
    /// options to start out with the same set of bytes.  This class encodes bytes
    /// with the choice of alphabet that zlib64 uses, just like Base64 encoding does.
    /// </summary>
    class P64Encoder
    {
        /// <summary>
        ///  This is where the output bytes will be written to.
        /// </summary>
        public byte[] OutputBuffer { get; set; }
        /// <summary>
        /// I will start placing the output in this position in the output buffer.
        /// </summary>
        public int OutputIndex { get; set; }

        /// <summary>
        /// If 0 the next byte will start a 4 byte output sequence.
        /// If 1 there is something in _inProgress.
        /// If 2 there is something in _inProgress.
        /// It's set to -1 by a call to Flush.
        /// </summary>
        int _position = 0;
        /// <summary>
        /// The input bits which have not been completely written to the output yet.
        /// </summary>
        uint _inProgress = 0;

        /// <summary>
        /// Maps a 6 bit value to the zlib64 alphabet: 0-25 give 'a'-'z', 26-51 'A'-'Z', 52-61
        /// '0'-'9', 62 '_', and anything else '-'.  Callers mask to 6 bits first, so 63 is the only
        /// value that reaches the last branch.  Example: 27 gives 'B'.
        /// </summary>
        byte GetEncoding(uint asInt)
        {
            if (asInt < 26)
            {
                return (byte) (asInt + 'a');
            }
            else if (asInt < 52)
            {
                return (byte) (asInt - 26 + 'A');
            }
            else if (asInt < 62)
            {
                return (byte) (asInt - 52 + '0');
            }
            else if (asInt == 62)
            {
                return (byte) '_';
            }
            else
            {
                return (byte) '-';
            }
        }

        /// <summary>
        /// Builds the same 64 character table that GetEncoding computes, in the same order.
        /// </summary>
        byte[] CreateEncoding()
        {
            byte[] encoding = new byte[64];
            int nextIndex = 0;
            for (byte i = (byte)'a'; i <= (byte)'z'; i++)
                encoding[nextIndex++] = i;
            for (byte i = (byte)'A'; i <= (byte)'Z'; i++)
                encoding[nextIndex++] = i;
            for (byte i = (byte)'0'; i <= (byte)'9'; i++)
                encoding[nextIndex++] = i;
            encoding[nextIndex++] = (byte) '_';
            encoding[nextIndex++] = (byte) '-';
            return encoding;
        }

        /// <summary>
        /// Every 3 input bytes become 4 output characters, as in Base64.  The first byte emits its
        /// top 6 bits, the second emits the next 6, and the third emits the last 12 as two
        /// characters.  _inProgress keeps the leftover low bits between calls.  Example: 0x00 0x10
        /// 0x83 gives 0, 1, 2 and 3, which encode as "abcd".
        /// </summary>
        void AddByte (byte toAdd)
        {
            switch (_position)
            {
                case 0:
                    _inProgress = toAdd;
                    OutputBuffer[OutputIndex++] = GetEncoding((_inProgress >> 2) & 0b111111);
                    _position = 1;
                    break;
                case 1:
                    _inProgress <<= 8;
                    _inProgress |= toAdd;
                    OutputBuffer[OutputIndex++] = GetEncoding((_inProgress >> 4) & 0b111111);
                    _position = 2;
                    break;
                case 2:
                    _inProgress <<= 8;
                    _inProgress |= toAdd;
                    OutputBuffer[OutputIndex++] = GetEncoding((_inProgress >> 6) & 0b111111);
                    OutputBuffer[OutputIndex++] = GetEncoding((_inProgress >> 0) & 0b111111);
                    _position = 0;
                    break;
            }
        }
        /// <summary>
        /// If we've accumulated enough bits to generate one final encoded character send that character.
        /// </summary>
        public void Flush()
        {
            // Shifts the leftover bits up so they fill the top of a final 6 bit character.  After
            // one byte 2 bits are left, so the shift is 4; after two bytes 4 bits are left, so the
            // shift is 2.  No padding character is written.
            switch (_position)
            {
                case 1:
                    OutputBuffer[OutputIndex++] = GetEncoding((_inProgress << 4) & 0b111111);
                    break;
                case 2:
                    OutputBuffer[OutputIndex++] = GetEncoding((_inProgress << 2) & 0b111111);
                    break;
            }
            // -1 matches no case in AddByte, so bytes added after Flush produce no output.  Each
            // message needs a new encoder.
            _position = -1;
        }
        /// <summary>
        /// Encode some bytes and fill in the output buffer.  Sometimes we can't
        /// generate any ouput right away.  The bits are remembered until we get
        /// some more input and can fill in the next 4 characters.
        /// 
        /// This is not thread safe.  If it is called by multiple threads you need
        /// to synchronize the calls.
        /// 
        /// </summary>
        /// <param name="buffer">The input data.</param>
        /// <param name="first">The first byte of interest within this array.</param>
        /// <param name="count">The number of input bytes to process.</param>

        public void AddBytes(byte[] buffer, int first, int count)
        {
            // The caller must make sure OutputBuffer has room for about 4 characters per 3 input
            // bytes.  Nothing is bounds checked here beyond the array itself.
            for (; count > 0; count--)
            {
                AddByte(buffer[first]);
                first++;
            }
        }

        public P64Encoder(byte[] outputBuffer = null, int outputIndex = 0)
        {
            OutputBuffer = outputBuffer;
            OutputIndex = outputIndex;
        }
    }
}
