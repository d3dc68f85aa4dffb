/*
 * Lets a module capture and rewrite response bodies: RedirectedStream keeps everything written to
 * it in memory instead of passing it on. ResponseTransformer pairs a request predicate with an
 * async rewrite of that buffer, plus flags deciding when it applies.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Web;

namespace AlvoNex.Iis
{
    public class RedirectedStream : Stream
    {
        /// <summary>
        /// Resets the position to zero on each access, so the reader starts at the first captured
        /// byte.
        /// </summary>
        public Stream RewindedStream
        {
            get
            {
                memoryStream.Position = 0;
                return memoryStream;
            }
        }

        public override bool CanRead
        {
            get
            {
                return memoryStream.CanRead;
            }
        }

        /// <summary>
        /// CanSeek and CanWrite report the wrapped stream, while reads, seeks and lengths act on
        /// the in-memory buffer.
        /// </summary>
        public override bool CanSeek
        {
            get
            {
                return originalStream.CanSeek;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return originalStream.CanWrite;
            }
        }

        public override long Length
        {
            get
            {
                return memoryStream.Length;
            }
        }

        public override long Position
        {
            get
            {
                return memoryStream.Position;
            }
            set
            {
                memoryStream.Position = value;
            }
        }

        /// <summary>
        /// Bytes go only to memory; the wrapped stream never receives them.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            memoryStream.Write(buffer, offset, count);
        }

        private readonly Stream originalStream;
        private MemoryStream memoryStream;

        public RedirectedStream(Stream originalStream)
        {
            this.originalStream = originalStream;
            this.memoryStream = new MemoryStream();
        }

        /// <summary>
        /// Nothing to flush, since no data is forwarded anywhere.
        /// </summary>
        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return memoryStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            memoryStream.SetLength(value);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return memoryStream.Read(buffer, offset, count);
        }
    }

    public class ResponseTransformer
    {
        public ResponseTransformer(Func<HttpRequest, bool> predicate,
            Func<HttpContext, Stream, Task<HttpContext>> transformer,
            ResponseTransformerFlags flags)
        {
            this.Predicate = predicate;
            this.Transformer = transformer;
            this.Flags = flags;
        }

        /// <summary>
        /// With Flags None the transformer is applied before any authorization check, to every
        /// request its predicate matches.
        /// </summary>
        public ResponseTransformer(Func<HttpRequest, bool> predicate,
            Func<HttpContext, Stream, Task<HttpContext>> transformer) : this(predicate, transformer, ResponseTransformerFlags.None) { }

        public ResponseTransformerFlags Flags { get; set; }

        public Func<HttpRequest, bool> Predicate { get; set; }

        /// <summary>
        /// Receives the context and the rewound captured body; the module awaits the task and does
        /// not use its result.
        /// </summary>
        public Func<HttpContext, Stream, Task<HttpContext>> Transformer { get; set; }
    }
}
