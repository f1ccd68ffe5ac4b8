/*
 * Sends data to one connected peer over a DotNetty channel, either as raw bytes or as framed
 * messages. Each frame has a 9-byte prefix: an 8-byte big-endian length followed by a 1-byte type.
 * A file goes out in three parts: a type-1 header frame carrying a name string built by
 * EvritraBusiness, then a type-2 frame holding the file length, then the raw file bytes in chunks
 * of up to 128 KB. Progress and the final outcome go both to this object's events and to the
 * CNettyFileServer singleton, keyed by BlueAddr and the uuid from the latest SendFile call.
 */
using DotNetty.Buffers;
using DotNetty.Transport.Channels;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Communication.Wifi
{
    public class CClientDevice:ISendMessage
    { 
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Chunk size for file bodies; a 307200-byte file goes out as chunks of 131072, 131072 and
        /// 45056 bytes.
        /// </summary>
        const int BUFFER_SIZE = 128*1024;

        //mac地址
        public ulong BlueAddr { get; set; }
        /// <summary>
        /// Twelve zero-padded hex digits, so 0x1A2B gives "000000001A2B".
        /// </summary>
        private string BlueAddrStr { get { return BlueAddr.ToString("X12"); } }

        //进度变化 fileSize, contnetSize
        public event Action<long, long> OnProcessChange;//文件进度
        /// <summary>
        /// Raised once per SendFile body attempt with 0 on success, 2 after an IOException and 1
        /// after any other exception.
        /// </summary>
        public event Action<int> OnResult;//发送结果

        private DotNetty.Transport.Channels.IChannel clientChannel = null;
        /// <summary>
        /// Overwritten by each SendFile call with its uuid, which then keys the progress and result
        /// reports sent to CNettyFileServer.
        /// </summary>
        string strGUID = "---";
        public CClientDevice(DotNetty.Transport.Channels.IChannel channel)
        {
            clientChannel = channel;
        }

        public DotNetty.Transport.Channels.IChannel GetChannel()
        {
            return clientChannel;
        }

       

        public Task CloseAsync()
        {
            _logger.Info("CloseAsync");
            return clientChannel.CloseAsync();
        }

        #region 不发文件头，专用于发字典数据40W个
        /// <summary>
        /// Writes the bytes as they are, with no length or type prefix, so the receiver must
        /// already know how to split this stream. Being async void, callers cannot await it;
        /// write errors are only logged.
        /// </summary>
        public async void SendMessage(byte[] sendData)
        {
            try
            {
                IByteBuffer sendInitialMessage = Unpooled.WrappedBuffer(sendData);
                await clientChannel.WriteAndFlushAsync(sendInitialMessage);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SendMessage " + ex.Message);
            }
        }
        #endregion



        #region 发送文本
        /// <summary>
        /// 发送文本SendText 
        /// </summary>
        /// <param name="szText"></param>
        [Obsolete]
        public async void SendText(string szText)
        {

            if (clientChannel == null)
            {
                _logger.Info("SendText clientChannel is null");
                return;
            }

            byte[] messageBytes = Encoding.UTF8.GetBytes(szText);
            byte[] byTpe = new byte[1] { 1 };

            byte[] textlengthBuffer = BitConverter.GetBytes((long)messageBytes.Length);
            // BitConverter follows the host byte order, so the bytes are reversed on little-endian
            // machines to put the length on the wire big-endian.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(textlengthBuffer);

            // The frame is the length, then type 1, then the UTF-8 text; for "abc" the 12 bytes
            // are 00 00 00 00 00 00 00 03 01 61 62 63.
            byte[] sendData = new byte[9 + messageBytes.Length];
            textlengthBuffer.CopyTo(sendData, 0);
            byTpe.CopyTo(sendData, textlengthBuffer.Length);
            messageBytes.CopyTo(sendData, byTpe.Length + textlengthBuffer.Length);

            _logger.Info("Unpooled.WrappedBuffe " + BitConverter.ToString(sendData));
            IByteBuffer sendInitialMessage = Unpooled.WrappedBuffer(sendData);
            await clientChannel.WriteAndFlushAsync(sendInitialMessage);
        }

        #endregion

        #region 发送文件
        /// <summary>
        /// Returns -1 when there is no channel or the file does not exist, -2 when flag is 1, -3
        /// when the body send throws, and 0 otherwise. Flag 0 sends the header and the body, flag 1
        /// sends only the header, and any other value skips the header and sends only the body.
        /// </summary>
        public async Task<int> SendFile(string uuid, string path, int index, int total, int flag = 0)
        {
            
            _logger.Info(string.Format("..send..file {0} [{1}/{2}]", path, index, total));

            if (clientChannel == null || !File.Exists(path))
            {
                _logger.Error("文件不存在 ,退出" + path);
                return -1;
            }
            string fileName = Path.GetFileName(path);
            this.strGUID = uuid;
            string msg = fileName;
            long filesize = Communication.Common.EvritraBusiness.GetFileSize(path);
            msg = Communication.Common.EvritraBusiness.GetPhoneSpaceName(uuid, msg, filesize, index, total);

            byte[] messageBytes = Encoding.UTF8.GetBytes(msg);
            byte[] byTpe = new byte[1] { 1 };

            // Same framing as SendText; this value is the byte count of the UTF-8 header string.
            byte[] magicNumBuff = BitConverter.GetBytes((long)messageBytes.Length);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(magicNumBuff);

            byte[] sendData = new byte[9 + messageBytes.Length];
            magicNumBuff.CopyTo(sendData, 0);
            byTpe.CopyTo(sendData, magicNumBuff.Length);
            messageBytes.CopyTo(sendData, byTpe.Length + magicNumBuff.Length);

            //发头信息
            if (flag == 0 || flag == 1)
            {
                IByteBuffer initialMessage = Unpooled.WrappedBuffer(sendData);
                if (Communication.Common.TransManager.IsLogDetail) _logger.Debug(string.Format("发送文件头 ({0}) {1}", clientChannel.Id, msg));
                await clientChannel.WriteAndFlushAsync(initialMessage);

                _logger.Info("发送文件头Over");
            }
            if(flag == 1)
            {
                _logger.Info("不发送文件");
                return -2;
            }

            //发body
            FileStream filestr = null;//发送前准备好这个文件流;
            int result = 0;
            try
            {
                filestr = new FileStream(path, FileMode.Open, FileAccess.Read);

                Int64 nSize = 0;

                nSize = filestr.Length;

                Byte[] fileContent = new Byte[BUFFER_SIZE];
                int readsize = 0;
                byTpe = new byte[1] { 2 };
                // This frame carries only the file length and type 2 with no payload; the file
                // bytes that follow are unframed, so this length is the only boundary of the body.
                byte[] sendDataFileContent = new byte[9];
                byte[] fileSize = BitConverter.GetBytes(filestr.Length);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(fileSize);

                fileSize.CopyTo(sendDataFileContent, 0);
                byTpe.CopyTo(sendDataFileContent, fileSize.Length);


                IByteBuffer dd = Unpooled.WrappedBuffer(sendDataFileContent);

                await clientChannel.WriteAndFlushAsync(dd);

                string hex = BitConverter.ToString(sendDataFileContent);
                _logger.Info("发送文件body:" + hex + " ");


                long nCountSize = 0;

                // The loop ends when the counted bytes reach zero or when Read returns 0 before
                // that, for example if the file became shorter after its length was taken.
                while (nSize > 0)
                {
                    readsize = filestr.Read(fileContent, 0, BUFFER_SIZE);

                    if (readsize <= 0)
                    {
                        break;
                    }

                    // The same array is refilled on every pass, so each write is awaited before
                    // the next Read overwrites it.
                    IByteBuffer aa = Unpooled.WrappedBuffer(fileContent, 0, readsize);

                    await clientChannel.WriteAndFlushAsync(aa);

                    nSize -= readsize;
                    nCountSize += readsize;

                    // Reports the total file length and the cumulative bytes written so far; for
                    // the 307200-byte case the values are 131072, 262144 and then 307200.
                    if (OnProcessChange != null)
                        OnProcessChange(filestr.Length, nCountSize);
                    CNettyFileServer.GetInstance()._OnClientSendProcessChange(BlueAddr, strGUID, filestr.Length, nCountSize, index, total);
                }

                if (OnResult != null)
                    OnResult(0);//成功
                CNettyFileServer.GetInstance()._OnClientSendProcessResult(BlueAddr, strGUID,index, total, 0);//成功

                _logger.Info("发送文件体 - 完成");
            }
            catch (IOException ioex)
            {
                result = -3;
                _logger.Error(ioex, " 发送异常---" + path + ioex.Message);

                if (OnResult != null)
                    OnResult(2);//移动端写入失败
                CNettyFileServer.GetInstance()._OnClientSendProcessResult(BlueAddr, strGUID, index, total,2);
            }
            catch (Exception ex)
            {
                result = -3;
                _logger.Error(ex, " 发送异常---" + path + ex.Message);
                if (OnResult != null)
                    OnResult(1);//发送端异常
                CNettyFileServer.GetInstance()._OnClientSendProcessResult(BlueAddr, strGUID,index, total,1);
            }
            finally
            {
                // The stream is null only if opening failed, so every stream that was opened gets
                // closed here whatever the outcome.
                if (filestr != null)
                {
                    _logger.Info("finally filestr close");
                    filestr.Close();
                    
                    
                }
            }
            return result;
        }

        #endregion







    }
}
