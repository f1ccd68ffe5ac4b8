/*
 * Plain data class; Close is typed as Visibility, so it can bind straight to an element's
 * Visibility.
 */
using System;
using System.Windows;

namespace PcToPhoneWindow.Control
{
    public class UserInfo
    {
        public string Imagesource { get; set; }
        public Visibility Close { get; set; }
        public string State { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Info { get; set; }
        public int Geshu { get; set; }
    }
}
