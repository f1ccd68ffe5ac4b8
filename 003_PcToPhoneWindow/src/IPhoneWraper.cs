/*
 * Runs a helper executable as a child process and exchanges JSON messages with it over two
 * anonymous pipes. StartServer makes sure the codec is present, starts the child with both client
 * pipe handles on its command line and starts a reader thread. scr_do_action writes requests, and
 * threadRead passes each reply to the callback registered through scr_initalize. Messages are
 * framed as a 4-byte length followed by UTF-8 JSON with handle, category and content fields.
 * StopServer sends a final action, closes the pipes and process handle, and aborts the reader.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace PcToPhoneWindow
{
    using PcToPhoneWindow.Common;
    using System.IO;
    using System.IO.Pipes;
    using System.Windows;

    public class IPhoneWraper
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static IPhoneWraper _iphonewrap;
        public const string AIRPLAY_EXE_NAME = "airplay-component.exe";

        private AnonymousPipeServerStream pipeServerWrite;//管道来写入给airplayexe
        private AnonymousPipeServerStream pipeServerRead;//管道来读出给airplayexe
        private Process pipeClient1;// 子进程	
        private BinaryWriter sw;
        private Thread threadpipeRead;
        /// <summary>
        /// 1 after StartServer completes, 0 before start and after StopServer; StopServer does
        /// nothing while it is 0.
        /// </summary>
        private int state;

        public static IPhoneWraper Instance
        {
            get
            {
                if (_iphonewrap == null)
                {
                    _iphonewrap = new IPhoneWraper();
                }
                return _iphonewrap;
            }
        }

        public static bool HasInstance()
        {
            return _iphonewrap != null;
        }

        private PcToPhoneWindow.Common.WraperAPI.fp_scr_callback out_callback;


        /// <summary>
        /// Must be called before replies arrive, because replies received while no callback is set
        /// are dropped.
        /// </summary>
        internal void scr_initalize(PcToPhoneWindow.Common.WraperAPI.fp_scr_callback callBack)
        {
            this.out_callback = callBack;

        }


        public void StartServer()
        {
            // Without a codec the child is not started; a failed download ends StartServer with
            // state unchanged.
            CodecHelper.Instance.CheckIsReady();
            if(!CodecHelper.Instance.IsReady)
            {
                if (!CodecHelper.Instance.SynDownloadAndRegistDll() )
                {
                    _logger.Warn("codec下载失败");
                    return;
                }
            }
           
            pipeClient1 = new Process();
            pipeClient1.StartInfo.FileName = AIRPLAY_EXE_NAME;

            System.Console.WriteLine("put line server");

            pipeServerWrite = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
            pipeServerRead = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);

            // The child receives its read handle, a bar, then a 0 followed by its write handle.
            pipeClient1.StartInfo.Arguments = pipeServerWrite.GetClientHandleAsString() + "|" + "0" + pipeServerRead.GetClientHandleAsString();
            pipeClient1.StartInfo.UseShellExecute = false;
            pipeClient1.StartInfo.CreateNoWindow = true;
            pipeClient1.Start();
            Thread.Sleep(300);
            // Disposing the local copies of the client handles after the child has started means
            // the server ends see end of stream once the child closes its side.
            pipeServerWrite.DisposeLocalCopyOfClientHandle();
            pipeServerRead.DisposeLocalCopyOfClientHandle();

            sw = new BinaryWriter(pipeServerWrite);
            // An earlier reader thread is aborted before a new one starts.
            if (threadpipeRead != null)
            {
                threadpipeRead.Abort();
            }
            threadpipeRead = new Thread(new ThreadStart(threadRead));
            threadpipeRead.Start();

            pipeServerWrite.WaitForPipeDrain();
            state = 1;
            _logger.Info(string.Format("iphone state is {0}", state));
        }
        public void StopServer()
        {
            if (state == 0)
            {
                return;
            }
            try
            {
                string devi = "";
                // Sends category 100 with null content to the child before the pipes close.
                this.scr_do_action(IntPtr.Zero, 100, null, ref devi);
                pipeServerWrite.Close();
                pipeServerRead.Close();
                pipeClient1.Close();
                sw.Close();
                threadpipeRead.Abort(); // 结束读取线程
                state = 0;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            _logger.Info(string.Format("iphone close server is {0}", state));
        }
        /// <summary>
        /// Builds {handle:0, category:action, content:json}, then writes its byte length as an
        /// Int32 followed by the bytes and flushes. The return value is always 0.
        /// </summary>
        public int scr_do_action(IntPtr windows, int action, string json, ref string deiv)
        {
            JObject objinfo = new JObject();
            objinfo["handle"] = 0;
            objinfo["category"] = action;
            objinfo["content"] = json;

            string ex = objinfo.ToString(Newtonsoft.Json.Formatting.None);
            byte[] data = Encoding.UTF8.GetBytes(ex);
            sw.Write(data.Length);
            sw.Write(data, 0, data.Length);
            sw.Flush();

            return 0;
        }


        /// <summary>
        /// Reads frames until the pipe ends or an exception occurs. The buffer holds 256 bytes, so
        /// a payload longer than that is read in chunks and discarded rather than parsed.
        /// </summary>
        private void threadRead()
        {
            byte[] data = new byte[256];

            try
            {
                while (true)
                {
                    var bytesRead = pipeServerRead.Read(data, 0, 4);
                    if (bytesRead == 0)
                        break;
                    int len = BitConverter.ToInt32(data, 0);

                    if (len > 256)
                    {
                        int remaining = len;
                        while (remaining > 0)
                        {
                            bytesRead = pipeServerRead.Read(data, 0, Math.Min(remaining, 256));
                            if (bytesRead == 0)
                                return;
                            remaining -= bytesRead;
                        }
                    }
                    else
                    {
                        bytesRead = pipeServerRead.Read(data, 0, len);
                        if (bytesRead == 0)
                            break;

                        string json = Encoding.UTF8.GetString(data, 0, bytesRead);
                        onCallBackAction(json);
                    }
                }
            }
            catch(Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void onCallBackAction(string callbackstring)
        {

            // Each reply must carry handle, category and content. A parse error propagates to
            // threadRead's catch and ends the reader loop. The callback receives handle as a
            // pointer and an empty fourth argument.
            JObject jsonobj = JObject.Parse(callbackstring);
            int handle = jsonobj["handle"].Value<int>();
            int category = jsonobj["category"].Value<int>();
            string content = jsonobj["content"].Value<string>();


            if (this.out_callback != null)
            {
                this.out_callback(new IntPtr(handle), category, content, string.Empty);
            }

        }


    }
}
