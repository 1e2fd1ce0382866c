using System;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace Zalmevan.Office365.Operations.Graph
{
    /// <summary>
    /// Read-only view of a batch response body that bounds each read by the idle limit and the
    /// whole read by the total budget (totalCts, already counting since the request went out).
    /// It owns the response and totalCts: disposing the stream disposes both.
    /// </summary>
    internal sealed class TimeoutReadStream : Stream
    {
        private readonly Stream _inner;
        private readonly HttpResponseMessage _response;
        private readonly CancellationTokenSource _totalCts;
        private readonly TimeSpan _idle;
        private readonly TimeSpan _total;

        public TimeoutReadStream(Stream inner, HttpResponseMessage response, CancellationTokenSource totalCts, TimeSpan idle, TimeSpan total)
        {
            _inner = inner;
            _response = response;
            _totalCts = totalCts;
            _idle = idle;
            _total = total;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        /// <summary>
        /// One read of the body; a read that takes longer than the idle limit, or runs past the
        /// total budget, throws TimeoutException.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            using (CancellationTokenSource readCts = CancellationTokenSource.CreateLinkedTokenSource(_totalCts.Token))
            {
                readCts.CancelAfter(_idle);
                try
                {
                    return _inner.ReadAsync(buffer, offset, count, readCts.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    throw new TimeoutException(_totalCts.IsCancellationRequested
                        ? $"Batch stream exceeded its total budget of {_total.TotalSeconds}s"
                        : $"Batch stream idle for more than {_idle.TotalSeconds}s");
                }
            }
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
                _response.Dispose();
                _totalCts.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
