/*
 * Moves a file in fixed 512-byte blocks: BlueSender reads it block by block and BlueSaver writes
 * received blocks to a destination file. Both raise a percentage after each block. Neither opens
 * its stream before the first block, and Close only closes a stream that was opened.
 */
using System;
using System.IO;

namespace Communication.BlueTooth
{
    public class BlueSaver
    {
        private string file;
        public const int MAX = 512;
        public event Action<double> OnPercenChanged;
        FileStream fswriter = null;
        byte[] buffer = new byte[MAX];
        int nblock = 0;
        int maxblock = 1;
        /// <summary>
        /// maxblock is the expected total and only scales the progress value; e.g. block 3 of 4
        /// reports 75.
        /// </summary>
        public BlueSaver(string file,int maxblock)
        {
            this.file = file;
            this.maxblock = maxblock;
        }
        public void WriteBlock(byte[] bs)
        {
            // The first write creates or truncates the file, so later blocks append in call order.
            if (fswriter == null)
                fswriter = File.Open(file, FileMode.Create);
            fswriter.Write(bs,0,bs.Length);
            nblock++;
            double per = (100.0 * nblock) /maxblock;
            OnPercenChanged?.Invoke(per);
        }

        public void Close()
        {
            if (fswriter != null)
                fswriter.Close();
        }
        public int CurrentBlock
        {
            get { return nblock; }
        }
    }

    public class BlueSender
    {
        public event Action<double> OnPercenChanged;

        private string file;
        public const int MAX = 512;

        public static int GetFileBlocks(string filename)
        {
            FileInfo fileinfo = new FileInfo(filename);
            // Ceiling division: 1024 bytes gives 1023/512+1 = 2 blocks and 1025 gives 3. An empty
            // file gives -1/512 = 0, so it still counts as 1 block.
            return (int)(fileinfo.Length - 1) / MAX + 1;
        }

        FileStream fsreader = null;
        byte[] buffer = new byte[MAX];
        int nblock = 0;
        int maxblock = 1;
        public BlueSender(string file)
        {
            this.file = file;
            this.maxblock = GetFileBlocks(file);
        }
        public byte[] ReadBlock(int fileindex)
        {
            // Only the next block in sequence can be read. Any other index, including a repeat of
            // the last one, returns null without advancing.
            if (fileindex != nblock)
            {
                return null;
            }
            if (fsreader == null)
                fsreader = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            int len = fsreader.Read(buffer,0,MAX);
            nblock++;
            double per = (100.0 * nblock) / maxblock;
            OnPercenChanged?.Invoke(per);
            // A full block returns the shared buffer itself, which the next call overwrites. A
            // shorter last block is copied into an array of exactly len bytes.
            if (len == MAX) return buffer;
            byte[] bs = new byte[len];
            Array.Copy(buffer, bs, len);
            return bs;
        }

        public void Close()
        {
            if (fsreader != null)
                fsreader.Close();
        }

        public int CurrentBlock
        {
            get { return nblock; }
        }
        public int MaxBlockCount
        {
            get { return maxblock; }
        }
        public string FileName
        {
            get { return Path.GetFileName(file); }
        }
    }
}
