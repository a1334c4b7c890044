// Stand-in for the zlib port's ZStream and ZStreamStatic, which no registry serves.  It keeps
// the fields and calls that TalkWithServer uses and hands the work to DotNetZip's ZlibCodec.
using Ionic.Zlib;

namespace zlib
{
    public static class ZStreamStatic
    {
        public const int Z_NO_FLUSH = 0;
        public const int Z_SYNC_FLUSH = 2;
        public const int Z_OK = 0;
        public const int Z_BUF_ERROR = -5;
    }

    public class ZStream
    {
        public byte[] next_in;
        public int next_in_index;
        public int avail_in;
        public byte[] next_out;
        public int next_out_index;
        public int avail_out;

        readonly ZlibCodec _codec = new ZlibCodec();

        public int deflateInit(int level)
        {
            return _codec.InitializeDeflate((CompressionLevel)level);
        }

        public int inflateInit()
        {
            return _codec.InitializeInflate();
        }

        public int deflate(int flush)
        {
            CopyIn();
            int ret = _codec.Deflate((FlushType)flush);
            CopyOut();
            return ret;
        }

        public int inflate(int flush)
        {
            CopyIn();
            int ret;
            try
            {
                ret = _codec.Inflate((FlushType)flush);
            }
            catch (ZlibException)
            {
                // zlib reports bad data by its code; the codec throws instead.
                ret = ZlibConstants.Z_DATA_ERROR;
            }
            CopyOut();
            return ret;
        }

        // The caller may replace its arrays between calls, so the codec gets them fresh each time.
        void CopyIn()
        {
            _codec.InputBuffer = next_in;
            _codec.NextIn = next_in_index;
            _codec.AvailableBytesIn = avail_in;
            _codec.OutputBuffer = next_out;
            _codec.NextOut = next_out_index;
            _codec.AvailableBytesOut = avail_out;
        }

        void CopyOut()
        {
            next_in_index = _codec.NextIn;
            avail_in = _codec.AvailableBytesIn;
            next_out_index = _codec.NextOut;
            avail_out = _codec.AvailableBytesOut;
        }
    }
}
