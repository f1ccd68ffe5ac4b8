/*
 * Data-only classes for key-mapping entries. KeyMapItem holds start and end points, a rate, a JSON
 * token, a type, a key name, a comment and an alt flag, and KeyMapItemDirection adds four key
 * names for left, right, up and down movement.
 */
using Newtonsoft.Json.Linq;
using PcToPhoneWindow.Common;
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace PcToPhoneWindow.ViewModel
{
    public class POINTF
    {
        public double X;
        public double Y;
    }

    public class KeyMapItem
    {
        /// <summary>
        /// Defaults to 0.1f for any item that never assigns it.
        /// </summary>
        public float Rate
        {
            get;
            set;
        } = 0.1f;
        /// <summary>
        /// POINTF is a class, so both points stay null until assigned.
        /// </summary>
        public POINTF startpos;
        public POINTF endpos;
        public JToken LinkToken;
        public EmKMType Type
        {
            get;
            set;
        }
        public string Key
        {
            get;
            set;
        }
        public string Comment
        {
            get;
            set;
        }
        public bool IsAlt
        {
            get;
            set;
        }
    }

    public class KeyMapItemDirection : KeyMapItem
    {
        public string MoveLeftKey
        {
            get;
            set;
        }
        public string MoveRightKey
        {
            get;
            set;
        }
        public string MoveTopKey
        {
            get;
            set;
        }
        public string MoveDownKey
        {
            get;
            set;
        }
        public KeyMapItemDirection()
        {

        }
    }
}
