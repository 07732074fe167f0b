// Stands in for .NET's named pipe client in the net48 programs under Mono. Off Windows, .NET serves a pipe
// name as the Unix socket <temp folder>/CoreFxPipe_<name> (011's status pipe, 014's admin pipe), which
// Mono's NamedPipeClientStream cannot open: this class connects to that socket instead. On Windows it hands
// on to the real System.IO.Pipes.NamedPipeClientStream. Built only into the net48 projects, where Core's
// ClientStatusPipeClient (namespace Patch.Management.Core.Helpers.IPC) binds `NamedPipeClientStream` to
// this class before the framework's.
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Patch.Management.Core.Helpers.IPC
{
    internal sealed class NamedPipeClientStream : Stream
    {
        private readonly System.IO.Pipes.NamedPipeClientStream? _pipe;
        private readonly string? _socketPath;
        private Stream? _stream;

        public NamedPipeClientStream(string serverName, string pipeName, PipeDirection direction,
            PipeOptions options, TokenImpersonationLevel impersonationLevel)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                _stream = _pipe = new System.IO.Pipes.NamedPipeClientStream(
                    serverName, pipeName, direction, options, impersonationLevel);
            else
                _socketPath = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
        }

        /// <summary>The pipe's handle; there is none for a socket.</summary>
        public SafePipeHandle SafePipeHandle =>
            _pipe?.SafePipeHandle ?? throw new PlatformNotSupportedException("A Unix socket has no pipe handle.");

        /// <summary>Connects; no socket to connect to reads as no server within the timeout.</summary>
        public async Task ConnectAsync(int timeout, CancellationToken cancellationToken)
        {
            if (_pipe is not null)
            {
                await _pipe.ConnectAsync(timeout, cancellationToken).ConfigureAwait(false);
                return;
            }
            cancellationToken.ThrowIfCancellationRequested();
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                await Task.Factory.FromAsync(socket.BeginConnect, socket.EndConnect,
                    new UnixSocketEndPoint(_socketPath!), null).ConfigureAwait(false);
                _stream = new NetworkStream(socket, ownsSocket: true);
            }
            catch (SocketException e)
            {
                socket.Dispose();
                throw new TimeoutException("No server on " + _socketPath + ": " + e.Message, e);
            }
        }

        private Stream Connected => _stream ?? throw new InvalidOperationException("The pipe is not connected.");

        public override bool CanRead => _stream?.CanRead ?? false;
        public override bool CanSeek => false;
        public override bool CanWrite => _stream?.CanWrite ?? false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush() => Connected.Flush();
        public override int Read(byte[] buffer, int offset, int count) => Connected.Read(buffer, offset, count);
        public override void Write(byte[] buffer, int offset, int count) => Connected.Write(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override Task FlushAsync(CancellationToken cancellationToken) => Connected.FlushAsync(cancellationToken);

        // A socket's reads and writes do not watch the token once started: cancelling closes the socket.
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(Dispose))
                return await Connected.ReadAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(Dispose))
                await Connected.WriteAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _stream?.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>A Unix socket's address (sockaddr_un): the family, then the path ended by a zero byte.</summary>
        private sealed class UnixSocketEndPoint : EndPoint
        {
            private readonly string _path;

            public UnixSocketEndPoint(string path) => _path = path;

            public override AddressFamily AddressFamily => AddressFamily.Unix;

            public override SocketAddress Serialize()
            {
                var path = Encoding.UTF8.GetBytes(_path);
                var address = new SocketAddress(AddressFamily.Unix, 2 + path.Length + 1);
                for (var i = 0; i < path.Length; i++) address[2 + i] = path[i];
                return address;
            }

            public override EndPoint Create(SocketAddress address)
            {
                var path = new byte[address.Size - 2];
                for (var i = 0; i < path.Length; i++) path[i] = address[2 + i];
                return new UnixSocketEndPoint(Encoding.UTF8.GetString(path).TrimEnd('\0'));
            }
        }
    }
}
