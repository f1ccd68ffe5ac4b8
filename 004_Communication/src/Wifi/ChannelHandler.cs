/*
 * Parses one connection's byte stream into frames made of a 9-byte header, eight big-endian size
 * bytes and one type byte, followed by a body. A type 1 frame carries JSON naming a transfer
 * (uuid, filename, index, total); it picks a temporary save path and raises the transfer request.
 * A following type 2 frame streams that many raw bytes into the path, reporting progress and then
 * a result. A type 3 frame carries device JSON that sets the peer's id and binds the channel to it
 * on the server. State, offset, header, text buffer and open file survive between calls, so a
 * frame split across reads resumes where it stopped.
 */
using DotNetty.Buffers;
using DotNetty.Transport.Channels;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.IO;
using System.Text;

namespace Communication.Wifi
{
    public partial class ChannelHandler : IChannelHandlerByteBuffer
    {
		string szGUID = "---";
		string _szFileName = "---";
		/// <summary>
		/// Total size from the latest header, kept for progress because head.size counts down while
		/// file bytes arrive.
		/// </summary>
		long filesize = 0;
		string szFilePath = null;
		int nIndex = 0;
		int nTotal = 0;
		private FileStream bw = null;
		/// <summary>
		/// Peer id from the last device-info frame; stays 0 until one arrives and is passed with
		/// every event this handler raises.
		/// </summary>
		private ulong blueID = 0;
		private static Logger _logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Only a stream still open means an unfinished transfer; a completed file closes and nulls
		/// bw, so it is kept rather than deleted.
		/// </summary>
		public void Disposed()
        {
			if (bw != null)
			{
				_logger.Info("释放传输文件 "+bw.ToString()+" "+ _szFileName+" "+szFilePath);
				try
				{					
					bw.Close();
					bw = null;
					_logger.Debug("delete untrans file " + szFilePath);
					File.Delete(szFilePath);
				}
				catch(Exception ex)
                {
					_logger.Error(ex);
                }
			}
		}

	}

	//状态机
	public partial class ChannelHandler : IChannelHandlerByteBuffer
	{
		/// <summary>
		/// S_BEGIN waits for a header, S_HEAD has a header and reads its body, and S_BODY marks a
		/// finished frame that the read loop turns back into S_BEGIN.
		/// </summary>
		private enum StatusByteStream//状态机
		{
			S_BEGIN = 0,
			S_HEAD = 1,
			S_BODY = 2
		};
		private StatusByteStream _status = StatusByteStream.S_BEGIN;//状态机
		//数据类型
		private enum DataType
		{
			T_TEXT = 1,//文本
			T_FILE_DATA = 2,//文件
			T_DEVICE_INFOR = 3				//设备连接信息
		};


		//首付数据
		struct HeadInfor
		{
			public long size;	  //数据取ong会大一些
			public Int32 type;	//1 文本  2 文件 3 设备连接信息
		};
		private static int HEADER_LENGTH = 9;				//首部字节长度 
		HeadInfor head = new HeadInfor();					//头解析小状态机

		byte[] headerContent = new byte[HEADER_LENGTH]; //头解析数据缓存
		/// <summary>
		/// Offset into headerContent while a header is split, and into textContent while a text or
		/// device body is split; reset to 0 when either completes.
		/// </summary>
		long pos = 0;										//headerContent_pos

		/// <summary>
		/// 清理文件传输状态
		/// </summary>
		/// <param name="status"></param>
		void ChangeStatus(StatusByteStream status)			//改变状态
		{
			_status = status;
		}

		/// <summary>
		/// Each loop pass reads a header and then as much body as the buffer holds; a finished
		/// frame passes through S_BODY back to S_BEGIN, so several frames in one buffer are all
		/// handled. Running out of bytes mid-frame leaves the state for the next call.
		/// </summary>
		public void ChannelContextHandler(IChannel ch, IByteBuffer bufferIn)
		{
			if (bufferIn.ReadableBytes <= 0) { _logger.Info("===Nothing to read, return it==="); return; }

			while (bufferIn.ReadableBytes > 0)
			{
				if (_status == StatusByteStream.S_BEGIN)	//_status 1
				{
					bool bResult = parseHeader(ch, bufferIn); //解析包头
					if (!bResult)
					{
						_logger.Info("===Parsing header failed.====");
						return;
					}
				}
				if (_status == StatusByteStream.S_HEAD)		//_status 2
				{
					// A file frame with remaining size 0 may continue on an empty buffer: a
					// zero-length file header at the end of a read still reaches parseBody, which
					// creates the empty file and reports the result.
					if (bufferIn.ReadableBytes <= 0 && (head.type != (Int32)DataType.T_FILE_DATA || head.size != 0)) { _logger.Info("===Nothing to read for body parsing, return it==="); return; }
					bool bResult = parseBody(ch, bufferIn);		//解析包体
					if (!bResult)
					{
						_logger.Info(string.Format("===Parsing body failed, type:{0}====", head.type));
						return;
					}
				}
				if (_status == StatusByteStream.S_BODY)
				{
					_status = StatusByteStream.S_BEGIN;
				}
			}
		}

		/// <summary>
		/// Reads the first eight bytes big-endian. Example: 00 00 00 00 00 00 01 02 gives 0x0102,
		/// which is 258.
		/// </summary>
		long bytesToLong(byte[] bytes)
		{
			int length = bytes.Length;
			if (length <= HEADER_LENGTH - 1) throw new FormatException("length must greater than 8");

			long res = 0;
			for (int i = 0; i < HEADER_LENGTH - 1; i++)
			{
				res <<= 8;
				res |= (bytes[i] & 0xff);
			}

			return res;
		}

		bool parseHeader(IChannel ch, IByteBuffer bufferIn)
		{
			long canRead = bufferIn.ReadableBytes;						// 1949
			long need = HEADER_LENGTH - pos;							// 9
			if (need <= 0 || canRead <= 0)
			{
				_logger.Info(string.Format("Parsing header failed, type is {0} size is {1}, pos is {2}, need is {3}, canRead is {4}", head.type, head.size, pos, need, canRead));
				return false;
			}

			if (canRead >= need)	//header
			{
				bufferIn.ReadBytes(headerContent, (int)pos, (int)need);	//读取ip和port
				filesize = head.size = bytesToLong(headerContent);//数据大小
				head.type = headerContent[HEADER_LENGTH - 1];		//数据类型
				pos = 0;
				_logger.Info(string.Format("Parsing header size:{0}, type:{1}", head.size, head.type));
				if (head.type != 1 && head.type != 3 && head.type != 2)
				{
					_logger.Info("header type error " + head.type+", Not support.");
					return false;
				}
				if (head.type == 1 || head.type == 3)
				{
					// Text and device bodies are held in one byte array, so their size must fit an
					// int; file bodies are streamed and have no such limit.
					if (head.size < 0 || head.size > int.MaxValue)
					{
						_logger.Info("header size error " + head.size + ", Not support.");
						return false;
					}
					textContent = new byte[0];
				}
				ChangeStatus(StatusByteStream.S_HEAD);
			}
			else
			{
				// Example: 5 of 9 header bytes arrive; they go to headerContent[0..4], pos becomes
				// 5, and the next call reads the other 4 at offset 5.
				_logger.Info(string.Format("Not enough for header, need bytes is {0}, but canRead is {1}", need, canRead));
				bufferIn.ReadBytes(headerContent, (int)pos, (int)canRead);
				pos += canRead;
			}

			return true;
		}

		byte[] textContent;

		/// <summary>
		/// Grows textContent to at least length, roughly doubling but never past head.size, so the
		/// finished array is exactly the body length and decodes as a whole. Example with head.size
		/// 100: length 30 gives 30, then length 40 gives max(40, min(60, 100)) = 60.
		/// </summary>
		private void EnsureTextCapacity(long length)
		{
			if (textContent.Length >= length) return;
			long newSize = Math.Max(length, Math.Min((long)textContent.Length * 2, head.size));
			Array.Resize(ref textContent, (int)newSize);
		}

		/// <summary>
		/// Fields are read in order, so on bad JSON or a missing key the exception is logged and
		/// values read before it are kept, with index 0 and total 1 as defaults.
		/// </summary>
		internal static void TryParserPhoneName(string titlex, out string uuid, out string filename, out string mechinename, out int index, out int total)
		{
			uuid = string.Empty;
			filename = string.Empty;
			mechinename = string.Empty;
			index = 0;
			total = 1;
			try
			{
				JObject titlejson = JObject.Parse(titlex);
				uuid = titlejson["uuid"].Value<string>();
				filename = titlejson["filename"].Value<string>();
				mechinename = titlejson["name"].Value<string>();
				index = titlejson["index"].Value<int>();
				total = titlejson["total"].Value<int>();
			}
			catch (Exception ex)
			{
				_logger.Error(ex, titlex);
			}
		}
		bool parseBody(IChannel ch, IByteBuffer bufferIn)
		{
			long canRead = bufferIn.ReadableBytes;
			if (head.type == (Int32)DataType.T_TEXT)
			{
				long need = head.size - pos;//计算剩余读取量
				if (need <= 0 || canRead <= 0)
				{
					_logger.Info(string.Format("Parse body failed, type is {0} size is {1}, pos is {2}, need is {3}, canRead is {4}", head.type, head.size, pos, need, canRead));
					pos = 0;
					return false;
				}
				if (canRead >= need)
				{
					EnsureTextCapacity(pos + need);
					bufferIn.ReadBytes(textContent, (int)pos, (int)need);
					string strtitle = Encoding.UTF8.GetString(textContent);
					string filename, mechinename;
					// Sets szGUID, nIndex and nTotal on this handler; the next file frame reports
					// under them.
					TryParserPhoneName(strtitle, out szGUID, out filename, out mechinename, out nIndex, out nTotal);
					_szFileName = filename;
					if (Communication.Common.TransManager.IsLogDetail) _logger.Info(string.Format("({0}) 收文件头 netty json: {1} {2} {3}", ch.Id, strtitle, filename, szGUID));
					szFilePath = GetStorageDirTempFile(szGUID, nIndex, filename);
					ChangeStatus(StatusByteStream.S_BODY);
					// The third argument is the temporary save path, not the file name sent by the
					// peer.
					CNettyFileServer.GetInstance()._OnTransRequest(blueID, szGUID, szFilePath);
					pos = 0;
				}
				else
				{
					_logger.Info(string.Format("Not enough need bytes is {0}, but canRead is {1}", need, canRead));
					EnsureTextCapacity(pos + canRead);
					bufferIn.ReadBytes(textContent, (int)pos, (int)canRead);
					pos += canRead;
				}
			}
			else if (head.type == (Int32)DataType.T_FILE_DATA)
			{
				if (bw == null)
				{
					try
					{
						// Opened on the first file chunk. OpenOrCreate does not truncate, but
						// GetStorageDirTempFile deletes any file already at the path or switches
						// to a new name.
						bw = File.Open(szFilePath, FileMode.OpenOrCreate, FileAccess.Write);
					}
					catch (UnauthorizedAccessException ex)
					{
						pos = 0;
						_logger.Error("权限错误,传输被取消", ex);
						// Rethrown, so the error leaves ChannelContextHandler and reaches its
						// caller.
						throw;
					}
				}
				// Reads what is available up to the remaining size. Example: size 1000 with 600
				// bytes buffered writes 600, leaves 400 and reports 600 of 1000; the next 400
				// finish the file.
				long need = Math.Min(head.size, canRead);//计算剩余读取量
				if (head.size != 0 && (need <= 0 || canRead <= 0))
				{
					_logger.Info(string.Format("Parse body failed, type is {0}, need is {1}, canRead is {2}", head.type, need, canRead));
					pos = 0;
					return false;
				}
				if (need > 0) bufferIn.ReadBytes(bw, (int)need);
				head.size -= need;
				CNettyFileServer.GetInstance()._OnProcessChange(blueID, szGUID, _szFileName, filesize, filesize - head.size, nIndex, nTotal);
				if (head.size == 0)
				{
					bw.Flush();
					bw.Close();
					bw = null;
					ChangeStatus(StatusByteStream.S_BODY);
					CNettyFileServer.GetInstance()._OnResult(blueID, 0, szGUID, nIndex, nTotal);
					pos = 0;
				}

			}
			else if (head.type == (Int32)DataType.T_DEVICE_INFOR)
			{
				long need = head.size - pos;//计算剩余读取量                需要读取大小
				if (need <= 0 || canRead <= 0)
				{
					_logger.Info(string.Format("Parse body failed, type is {0}, need is {1}, canRead is {2}", head.type, need, canRead));
					pos = 0;
					return false;
				}

				if (canRead >= need)
				{
					EnsureTextCapacity(pos + need);
					bufferIn.ReadBytes(textContent, (int)pos, (int)need);
					string deviceInfo = Encoding.UTF8.GetString(textContent);
					JObject jo = JObject.Parse(deviceInfo);
					string deviceName = jo.Value<string>("name");
					if (jo["addr"] != null)
					{
						string addrip = jo.Value<string>("addr");
						// Colons are stripped and the rest parsed as hex, so 00:11:22:33:44:55
						// becomes 0x001122334455; a uid field, when present, overrides it.
						blueID = ulong.Parse(addrip.Replace(":", ""), System.Globalization.NumberStyles.HexNumber);
					}
					if (jo["uid"] != null)
					{
						long uid借壳 = jo.Value<long>("uid");//显示蓝牙id
						blueID = (ulong)uid借壳;
					}
					if (Communication.Common.TransManager.IsLogDetail) _logger.Debug(string.Format("==收到对方自报家门信息 {0} {1} parser 3 data {2}", ch.Id, blueID.ToString("X12"), deviceInfo));
					ChangeStatus(StatusByteStream.S_BODY);
					CNettyFileServer.GetInstance().SetDeviceId(ch.Id, blueID);
					CNettyFileServer.GetInstance()._OnChannelChange(blueID, 1, deviceInfo);
					pos = 0;
				}
				else
				{
					EnsureTextCapacity(pos + canRead);
					bufferIn.ReadBytes(textContent, (int)pos, (int)canRead);
					pos += canRead;
				}
			}
			return true;
		}

        /// <summary>
        /// Looks up the queued transfer by uuid. Unknown ones get a random name in the system temp
        /// folder and are not tracked. Known ones are marked transmitting; a single-file package
        /// uses its save-as name or store path, a multi-file package the store path for that index.
        /// The path always ends in .temp; an existing file there is deleted, or a randomised name
        /// is used if deleting fails.
        /// </summary>
        string GetStorageDirTempFile(string uuid,int index, string szFileName)
		{
			var item = Common.TransManager.Queue.Find(uuid);
            if (item == null)
            {
				_logger.Error("传输的文件不在队列中 "+uuid);
				var tempName = Path.GetTempPath();
				string tmp = "trans_";
				Random rnd = new Random();
				return tempName + tmp + rnd.Next(100000)+".temp";
			}
			_logger.Error("接收文件头");
			item.TranState = Model.EmTransState.Transmitting;
			string rel;
			if (item != null)
			{
				var pf = item.Package as Model.PacketFile;
				if (item.Package is Model.PacketFile)
				{
					if (!string.IsNullOrEmpty(item.SaveAsFileName))//另存为
					{
						_logger.Info("文件接收路径Filename  " + item.SaveAsFileName+" ");

						item.SetCurFile(0,item.SaveAsFileName);
						rel = item.SaveAsFileName;
					}
					else
					{
						rel = Common.EvritraBusiness.GetLocalStorePath(item.SavePath, szFileName);
						item.SetCurFile(0, rel);
					}
				}
				else if (item.Package is Model.PacketMultiFile)
				{
					rel = Common.EvritraBusiness.GetLocalStorePath(item.SavePath, szFileName);
					item.SetCurFile(index, rel);
				}
				else rel = "";
				
			}
			else
			{
				rel = Common.EvritraBusiness.GetLocalStorePath(szFileName);
				_logger.Info("文件接收路径setting  " + rel+" ");
			}
			if (!rel.EndsWith(".temp")) rel += ".temp";
			if (File.Exists(rel))
			{
				bool isSuc = false;
				try
				{
					File.Delete(rel);
					isSuc = true;

				}
				catch (System.Exception ex)
				{
					_logger.Error(ex, "删除temp文件失败 " + rel);
				}
				if (!isSuc)
                {
					rel = GetRandName(rel);
				}
				
			}
			item.TempSaveFile = rel;
			return rel;
		}
	}



	public partial class ChannelHandler
	{

		/// <summary>
		/// Inserts a random number from 0 to 99 before both extensions. Example: dir/a.txt.temp
		/// becomes dir/a_42.txt.temp. On any error the input path is returned unchanged.
		/// </summary>
		public string GetRandName(string fullfilename)
		{
			try
			{
				var dirName = System.IO.Path.GetDirectoryName(fullfilename);
				var filename = System.IO.Path.GetFileNameWithoutExtension(fullfilename);
				var ext = System.IO.Path.GetExtension(fullfilename);
				var nameOnly = System.IO.Path.GetFileNameWithoutExtension(filename);
				var extonlyName = System.IO.Path.GetExtension(filename);

				var rand = new Random();
				var newName = nameOnly + "_" + rand.Next(100) + extonlyName + ext;
				return System.IO.Path.Combine(dirName, newName);
			}
			catch (Exception ex)
			{
				_logger.Error(ex);
				return fullfilename;
			}
		}
	}
}
