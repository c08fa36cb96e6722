using System;
using System.Threading;
using System.Net.Sockets;
using System.IO;
using JumpWinClient.Utility;

namespace JumpWinClient.DataProtectionClasses
{
    /// <summary>
    /// Allows reading/write between the local process (VNC) and the proxy TCP port.
    /// </summary>
    public class StreamTunnel
    {
        private Stream stream1;
        private Stream stream2;

        /// <summary>
        /// A Stream Tunnel object to read/write between local VNC and the proxy. 
        /// </summary>
        /// <param name="s1">Stream from local VNC.</param>
        /// <param name="s2">Stream to Proxy.</param>
        public StreamTunnel(Stream s1, Stream s2)
        {
            stream1 = s1;
            stream2 = s2;
        }

        /// <summary>
        /// Close both streams that we have created.
        /// </summary>
        private void CloseStreams()
        {
            Logging.Log("Tls: Closing instance", "CloseStreams()");

            try
            {
                stream1.Close();
            }
            catch (ObjectDisposedException) { } // already closed, no problem
            
            try
            {
                stream2.Close();
            }
            catch (ObjectDisposedException) { } // already closed, no problem
        }

        /// <summary>
        /// Reads from the stream provided and writes to the second stream provided.
        /// </summary>
        /// <param name="s1">Stream currently being read from.</param>
        /// <param name="s2">Stream currently being wrote to.</param>
        private void Copy(Stream s1, Stream s2)
        {
            // large number of bytes being read per read 
            int numBytes;
            // Each direction has its own 64 KiB buffer, so one tunnel holds 128 KiB plus two
            // threads.
            byte[] bytes = new byte[65536];

            try
            {
                while (true)
                {
                    // read from stream 1
                    numBytes = s1.Read(bytes, 0, bytes.Length);

                    // if no bytes to read are in stream 1 close the streams
                    if (numBytes == 0)
                    {
                        // End of stream on either side closes both streams; this makes the Read in
                        // the opposite thread fail and end that thread too.
                        CloseStreams();
                        break;
                    }

                    // write bytes to stream 2
                    s2.Write(bytes, 0, numBytes);
                    // Flushes after every chunk so the data is not held back in a buffer waiting
                    // for more.
                    s2.Flush();
                }
            }
            catch (SocketException)
            {
                // Any read or write failure tears down both directions, not just this one.
                CloseStreams();
            }
            catch (IOException)
            {
                CloseStreams();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (AggregateException)
            {
                // Mono's SslStream wraps the error of a read, such as one on a closed stream.
                CloseStreams();
            }
        }

        /// <summary>
        /// This starts the application's ability to read/write
        /// to the Streams in a threaded fashion. 
        /// </summary>
        public void Start()
        {
            // this section creates new Threads for each of the streams for the application

            // start thread to pass data stream1 -> stream2
            System.Threading.Thread th1 = new System.Threading.Thread(()=>{Copy(stream1, stream2);});
            // One thread per direction, because Read blocks and the two directions are
            // independent.
            th1.Start();
            
            // start thread to pass data stream2 -> stream1
            System.Threading.Thread th2 = new System.Threading.Thread(()=>{Copy(stream2, stream1);});
            th2.Start();
        }

        /// <summary>
        /// Closes the streams if they are still open and active.
        /// </summary>
        public void Stop()
        {
            CloseStreams();
        }
    }
}
