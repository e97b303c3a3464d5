/*
 * Talks to the server over one TCP connection. ConnectAsync opens it under a timeout and starts a
 * background read loop, and SendRequest writes a marshaled request struct followed by its payload.
 * The loop turns incoming frames into ServerMessage events: each frame is a one-byte head (170 for
 * a response, 255 for a notice), then the rest of a fixed-size struct whose fields say how many
 * payload bytes follow. The isConnected flag is shared between the caller's thread and the loop
 * thread, and clearing it ends the loop.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using WpsCommon;

namespace WpsClient
{
    /// <summary>
    /// 自定义异常 - 读取服务器消息异常
    /// </summary>
    public class ClientReadException : Exception
    {
    }

    /// <summary>
    /// 下载进度事件参数
    /// </summary>
    public class ProgressArgs : EventArgs
    {
        public ProgressArgs(int percentage)
        {
            Percentage = percentage;
        }

        /// <summary>
        /// 当前下载百分比
        /// </summary>
        public int Percentage { get; }
    }

    /// <summary>
    /// 与服务器 TCP 通讯的客户端类.
    /// </summary>
    public class WpsTcpClient : IDisposable
    {
        /// <summary>
        /// Replaced on every ConnectAsync attempt; the read loop checks its Connected flag before
        /// each frame.
        /// </summary>
        private TcpClient tcpClient;
        /// <summary>
        /// Cleared by Dispose or by the read loop on failure; the loop runs only while it is true,
        /// and SendRequest refuses to write while it is false.
        /// </summary>
        private bool isConnected;
        private NetworkStream stream;

        //连接超时时间
        private const int connectTimeoutMs = 3000;

        //下载超时时间
        private const int downloadTimeoutMs = 6000;

        //读取服务器发来的数据包大小
        private const int packetSize = 1024;

        //读取服务器信息最大重试次数
        private const int retryMax = 3;

        //读取服务器信息重试次数
        private int retryCount = 0;

        /// <summary>
        /// 与服务端连接断开事件.
        /// </summary>
        public event EventHandler ServerDisconnected;

        /// <summary>
        /// 服务器消息事件.
        /// </summary>
        public event EventHandler<MessageArgs> ServerMessage;

        /// <summary>
        /// 下载数据进度事件
        /// </summary>
        public event EventHandler<ProgressArgs> DownloadProgressChanged;

        /// <summary>
        /// TCP 客户端构造函数.
        /// </summary>
        public WpsTcpClient()
        {
        }

        /// <summary>
        /// 连接服务端.
        /// </summary>
        /// <param name="address">Ip地址</param>
        /// <param name="port">Port:端口</param>
        /// <param name="timeoutMs">连接超时时间（单位毫秒）</param>
        /// <returns>异步Task，返回连接服务端是否成功</returns>
        public async Task<bool> ConnectAsync (string address, int port, int timeoutMs = connectTimeoutMs)
        {
            //连接状态检查
            if (isConnected) return true;
            try
            {
                Console.WriteLine ($"Connecting {address}...");
                WriteLog (LOG_LEVEL.INFO, $"Connecting to {address}:{port}...");

                #region 连接超时处理

                stream?.Close ();
                tcpClient?.Close ();
                tcpClient = new TcpClient ();
                // A zero or negative timeout falls back to the 3000 ms default instead of reaching
                // Task.Delay.
                if (timeoutMs <= 0) timeoutMs = connectTimeoutMs;
                // 可取消的异步操作
                Task cancelTask = Task.Delay (timeoutMs);
                Task connectTask = tcpClient.ConnectAsync (address, port);

                // 连接超时时间+可取消的异步操作 ，最先完成的 Task 才能继续
                await Task.WhenAny (connectTask, cancelTask);
                // 超时的时候 cancelTask 会自动触发完成，所以只需要判断是不是它就可以了
                if (cancelTask.IsCompleted)
                {
                    // On timeout the pending connect is abandoned by closing the client, and the
                    // read loop is never started.
                    if (cancelTask != null) cancelTask.Dispose ();
                    tcpClient.Close ();
                    Console.WriteLine ("Connect timeout.");
                    WriteLog (LOG_LEVEL.WARN, "Connect timeout.");
                    return false;
                }

                #endregion

                // Also reached when the connect task faulted, because WhenAny does not rethrow;
                // Connected is then false and the method returns false.
                if (tcpClient.Connected)
                {
                    Console.WriteLine ("Connected!");
                    stream = new NetworkStream (tcpClient.Client);
                    // -1 lets reads wait without limit for the next head byte; only payload reads
                    // get the download timeout.
                    stream.ReadTimeout = -1;
                    // Must be set before StartReadLoop, which starts nothing while the flag is
                    // false.
                    isConnected = true;
                    // 连接成功后，启动异步循环， 开始接收服务器消息.
                    StartReadLoop ();
                    WriteLog (LOG_LEVEL.INFO, "Connected.");
                    return true;
                }
                else
                {
                    WriteLog (LOG_LEVEL.INFO, "Task complete but not connected.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine (ex);
                WriteLog (LOG_LEVEL.WARN, $"Connecting error: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// 开启接收服务器信息循环.
        /// </summary>
        private bool StartReadLoop ()
        {
            if (!isConnected) return false;
            // ReadMessage blocks on stream reads, so it runs on a thread-pool thread and the
            // connect call returns without waiting for it; events from the loop are raised on that
            // thread.
            Task.Run (ReadMessage);
            Console.WriteLine ("StartReadLoop");
            return true;
        }

        /// <summary>
        /// 读取服务器消息.
        /// </summary>
        private void ReadMessage ()
        {
            //检查连接状态
            while (isConnected)
            {
                //断开连接
                if (!tcpClient.Connected)
                {
                    // On a dropped socket the loop clears the flag, raises ServerDisconnected with
                    // a null sender and exits.
                    isConnected = false;
                    Console.WriteLine ("Server disconnected.");
                    WriteLog (LOG_LEVEL.WARN, "Tcp client is disconnected.");
                    ServerDisconnected?.Invoke (null, null);
                    return;
                }

                try
                {
                    MessageArgs message = new MessageArgs ();
                    int dataLength;
                    PacketBase packet;
                    //读取命令头
                    int head = stream.ReadByte ();

                    // ReadByte yields 0–255, or -1 at end of stream; an unknown head is skipped
                    // one byte at a time until a known mark appears.
                    switch (head)
                    {
                        //响应
                        case 170:
                            // Only the rest of the struct is read here, because the head byte was
                            // already consumed above.
                            ResponsePacket responsePacket = ReadStruct<ResponsePacket> (stream);
                            responsePacket.Mark = 0;
                            // The payload length is used only when DataType is not NULL; otherwise
                            // the frame is treated as having no payload.
                            dataLength = responsePacket.DataType == VerifyDataType.NULL
                                ? 0 :
                                (int) responsePacket.DataLength;
                            packet = responsePacket;
                            message.Success = responsePacket.Code == RepType.SUCCESS;
                            // A complete frame resets the end-of-stream counter, so only
                            // consecutive -1 reads count toward the limit.
                            retryCount = 0;
                            Console.WriteLine($"Get server response message {responsePacket.ResponseCommand} #{responsePacket.RequestSerial}");
                            break;

                        //通知
                        case 255:
                            NotifyPacket notifyPacket = ReadStruct<NotifyPacket> (stream);
                            notifyPacket.Mark = 255;
                            dataLength = notifyPacket.DataType == VerifyDataType.NULL
                                ? 0 :
                                (int) notifyPacket.DataLength;
                            packet = notifyPacket;
                            message.Success = true;
                            retryCount = 0;
                            Console.WriteLine($"Get server noitce message {notifyPacket.Code}");
                            break;

                        //无数据
                        case -1:
                            // With retryMax 3, the first three consecutive -1 reads continue the
                            // loop, and the fourth throws ClientReadException, which ends the loop
                            // as a disconnect.
                            Console.WriteLine("End of server data: " + head);
                            WriteLog (LOG_LEVEL.WARN, "End of server data: " + head);
                            retryCount++;
                            if (retryCount > retryMax) //重试超过阈值
                                throw new ClientReadException ();
                            continue;

                        default:
                            Console.WriteLine("Unknown message mark: " + head);
                            continue;
                    }

                    message.Message = packet;
                    //读取附属数据
                    if (dataLength > 0)
                    {
                        try
                        {
                            // ReadTimeout applies to each Read call, not to the whole transfer, so
                            // a slow but steady download is not cut off.
                            stream.ReadTimeout = downloadTimeoutMs;
                            message.Data = ReadData (stream, dataLength);
                            stream.ReadTimeout = -1;
                        }
                        catch (EndOfStreamException)
                        {
                            // A short or timed-out payload still produces an event with Success
                            // false and Data null, before the check below ends the connection.
                            message.Success = false;
                            WriteLog (LOG_LEVEL.WARN, "ReadMessage() EndOfStreamException reading data.");
                        }

                        catch (IOException)
                        {
                            message.Success = false;
                            WriteLog (LOG_LEVEL.WARN, "ReadMessage() IOException reading data.");
                        }
                    }
                    else Console.WriteLine("No data");

                    // Handlers run synchronously on the loop thread; no further frame is read
                    // until they return.
                    ServerMessage?.Invoke (this, message);
                    //附属数据没有读完，之后的字节无法再对齐包头
                    if (dataLength > 0 && message.Data == null) throw new ClientReadException ();
                }
                catch (ClientReadException)
                {
                    // Thrown for a short struct read, too many end-of-stream reads or an unread
                    // payload; the loop stops at once.
                    Console.WriteLine("ClientReadException, server is gone.");
                    WriteLog (LOG_LEVEL.WARN, "ReadMessage() ClientReadException, server is gone.");
                    isConnected = false;
                    ServerDisconnected?.Invoke (this, null);
                    return;
                }
                catch (Exception ex)
                {
                    // Other failures clear the flag, so the while condition ends the loop after
                    // this iteration.
                    Console.WriteLine(ex);
                    WriteLog (LOG_LEVEL.ERROR, "ReadMessage() error: " + ex.Message);
                    isConnected = false;
                    ServerDisconnected?.Invoke (this, null);
                }
            }
        }

        /// <summary>
        /// 读取数据结构.
        /// Read a struct.
        /// </summary>
        /// <param name="networkStream"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        private static T ReadStruct<T> (NetworkStream networkStream) where T : struct
        {
            // This is the unmanaged layout size of T, which covers the head byte as well as the
            // bytes still to be read.
            int bytesSize = Marshal.SizeOf (default (T));
            byte[] bytes = new byte[bytesSize];
            // The span starts at index 1, leaving index 0 zero where the caller's head byte would
            // sit. Since the span length equals the minimum, ReadAtLeast with throwOnEndOfStream
            // false returns fewer than bytesSize - 1 bytes only when the stream ends.
            int recLength = networkStream.ReadAtLeast (bytes.AsSpan (1), bytesSize - 1, false);

            if (recLength == bytesSize - 1)
            {
                // Pinning keeps the array from moving while PtrToStructure copies from its
                // address; the handle is freed even if marshaling throws.
                GCHandle handle = GCHandle.Alloc (bytes, GCHandleType.Pinned);
                try { return (T) Marshal.PtrToStructure (handle.AddrOfPinnedObject (), typeof (T)); }
                finally
                {
                    handle.Free ();
                }
            }
            else
            {
                Console.WriteLine($"Only read {recLength} bytes!");
                WriteLog(LOG_LEVEL.ERROR, $"ReadStruct() only read {recLength} bytes!");
                throw new ClientReadException ();
            }
        }

        /// <summary>
        /// 从TCP中读取数据.
        /// </summary>
        /// <param name="networkStream"></param>
        /// <param name="dataLength"></param>
        /// <returns></returns>
        private byte[] ReadData (NetworkStream networkStream, int dataLength)
        {
            if (dataLength > packetSize) return ReadLongData (networkStream, dataLength);

            byte[] buffer = new byte[dataLength];
            int offset = 0;
            int readDataLength = dataLength;
            // Read may return fewer bytes than asked, so the offset advances until the full length
            // arrives; for example, 600 bytes arriving as 400 then 200 fill offsets 0–399 and then
            // 400–599.
            while (readDataLength > 0)
            {
                int recLength = networkStream.Read (buffer, offset, readDataLength);
                if (recLength <= 0) throw new EndOfStreamException($"End of stream reached with {readDataLength} bytes left to read");

                readDataLength -= recLength;
                offset += recLength;
            }

            return buffer;
        }

        /// <summary>
        /// 从TCP中读取数据.
        /// </summary>
        /// <param name="networkStream"></param>
        /// <param name="dataLength"></param>
        /// <returns></returns>
        private byte[] ReadLongData (NetworkStream networkStream, int dataLength)
        {
            Console.WriteLine($"Reading long data of {dataLength}");
            // Payloads over 1024 bytes are read through an 81920-byte block and accumulated in a
            // MemoryStream, reporting progress after each block.
            byte[] block = new byte[81920];
            using (MemoryStream buffer = new MemoryStream ())
            {
                int offset = 0;
                int remaining = dataLength;
                while (remaining > 0)
                {
                    int read = networkStream.Read (block, 0, Math.Min (block.Length, remaining));
                    if (read <= 0) throw new EndOfStreamException($"End of stream reached with {remaining} bytes left to read");
                    buffer.Write (block, 0, read);
                    remaining -= read;
                    offset += read;
                    // For example, 200000 bytes with a first read of 81920 give 81920 / 200000 *
                    // 100 = 40.96, truncated to 40; the final read always gives exactly 100.
                    int percentage = (int)(offset * 1.0f / dataLength * 100);
                    Console.WriteLine($"Read a block data of length {read}, {remaining} remaining. ({percentage}%)");
                    DownloadProgressChanged?.Invoke (null, new ProgressArgs (percentage));
                }

                return buffer.ToArray ();
            }
        }


        /// <summary>
        /// 发送请求.
        /// </summary>
        /// <param name="packet"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool SendRequest (RequestPacket packet, byte[] data)
        {
            // Returns false without writing when not connected, and also returns false when
            // marshaling or writing throws.
            if (!isConnected) return false;
            try
            {
                // The struct is marshaled to unmanaged memory and copied back into the buffer, the
                // payload is appended after it, and both go out in one Write.
                int bytesSize = Marshal.SizeOf (packet);
                byte[] buffer = new byte[bytesSize + data.Length];
                IntPtr pBuffer = Marshal.AllocHGlobal (bytesSize);
                Marshal.StructureToPtr (packet, pBuffer, true);
                Marshal.Copy (pBuffer, buffer, 0, bytesSize);
                Marshal.FreeHGlobal (pBuffer);
                if (data.Length > 0)
                {
                    for (int i = 0; i < data.Length; i++)
                    {
                        buffer[bytesSize + i] = data[i];
                    }
                }
                
                stream.Write (buffer, 0, buffer.Length);
                stream.Flush ();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                WriteLog (LOG_LEVEL.WARN, "SendRequest() error: " + ex.Message);
                return false;
            }

            return true;
        }

        private static T ByteArrayToStructure<T> (byte[] bytes) where T : struct
        {
            var handle = GCHandle.Alloc (bytes, GCHandleType.Pinned);
            try { return (T) Marshal.PtrToStructure (handle.AddrOfPinnedObject (), typeof (T)); }
            finally
            {
                handle.Free ();
            }
        }

        /// <summary>
        /// 释放资源.
        /// </summary>
        public void Dispose ()
        {
            // Clearing the flag first stops the read loop at its next check and makes SendRequest
            // refuse further writes.
            isConnected = false;
            stream?.Close ();
            stream = null;
            tcpClient?.Close ();
            tcpClient?.Dispose ();
            tcpClient = null;
        }

        private static void WriteLog (LOG_LEVEL level, string log)
        {
            Logger.WriteLog ("Tcp", level, log);
        }
    }
}
