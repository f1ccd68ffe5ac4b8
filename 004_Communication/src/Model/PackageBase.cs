/*
 * Models file packages for display: PackageBase holds an icon path, size, name and id, and
 * PacketMultiFile groups several PacketFile entries under one combined name. The combined name is
 * the first inner file's name, shortened if it is long, plus a suffix chosen by the current
 * culture. SetFullPathName fills in placeholder entries on first use, up to the count given to the
 * constructor, and then stores a path by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Communication.Model
{
    public class PackageBase
    {
        public virtual string ICO { get; set; }

        /// <summary>
        /// 文件体积大小
        /// </summary>
        public virtual long Size { get; set; } = 0;

        /// <summary>
        /// 文件名称
        /// </summary>
        public virtual string Name { get; set; } = "文件";

        /// <summary>
        /// 文件ID
        /// </summary>
        public Guid PackageId { get; set; }
    }

    public class PacketMultiFile : PackageBase
    {
        private int _count = 0;
        public override string ICO { get; set; } = "/Images/multifile.png";

        public List<PacketFile> InnerFiles { get; set; } = new List<PacketFile>();

        public PacketMultiFile(int count)
        {
            _count = count;

            // The count only sets the capacity, so the list stays empty until SetFullPathName
            // fills it.
            InnerFiles = new List<PacketFile>(count);
        }

        public override string Name 
        { 
            get
            {
                string name = "";

                // With no inner files, the default name from the base class is used.
                if (InnerFiles.Count == 0) return base.Name;

                // A weight over 15 cuts the name to 6 characters plus "...". For example, "报告.txt"
                // weighs 2+2+4 = 8, so it is kept whole.
                if (GetStringLength(InnerFiles.First().Name) > 15)
                {
                    name = InnerFiles.First().Name.Substring(0,6) + "...";
                }
                else
                {
                    name = InnerFiles.First().Name;
                }

                string fullname = "";
                string lang = ZalreFen.Multilanguage.GlobalClass.GetCultureName();
                if (lang.ToLower() == "en-us")
                {
                    fullname = name + " and etc";
                }
                else
                {
                    string filenameex = " 等" + InnerFiles.Count.ToString() + "个文件";
                    fullname = name + filenameex;
                }

                return fullname;
            }
        }

        public string CurrentFileFullPath { get; set; }

        public static int GetStringLength(string str)
        {
            int strlen = str.Length;
            int wordsLength = 0;

            char[] wordsArr = str.ToCharArray();
            for (int i = 0; i < wordsArr.Length; i++)
            {
                int asc = wordsArr[i];
                // ASCII characters count 1 and CJK Unified Ideographs (U+4E00 to U+9FA5) count 2.
                // Any other character counts nothing.
                if (asc >= 0 && asc <= 127)
                {
                    //英文
                    wordsLength = wordsLength + 1;
                }
                else if (asc >= 19968 && asc <= 40869)
                {
                    //中文
                    wordsLength = wordsLength + 2;
                }

            }
            return wordsLength;
        }

        internal void SetFullPathName(int index, string filename)
        {
            // Placeholders are added only while the list is empty and the count is positive.
            if(InnerFiles.Count == 0 && _count > 0)
            {
                for (int i=0;i< _count; i++)
                    InnerFiles.Add(new PacketFile() {Name = string.Empty });
            }

            // An index at or past the list size is ignored.
            if (index< InnerFiles.Count)
            {
                InnerFiles[index].FileFullPath = filename;
            }
        }
    }
}
