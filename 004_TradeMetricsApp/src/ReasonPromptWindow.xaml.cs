/*
 * A modal prompt that collects a free-text reason: the text box gets focus once the window loads,
 * OK closes the dialog with a true result, and the caller then reads the trimmed text.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using WinMediaColor = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using FontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace TradeMetricsApp
{
    public partial class ReasonPromptWindow : Window
    {
        public ReasonPromptWindow()
        {
            InitializeComponent();
            // Focus is set in Loaded because the text box cannot take keyboard focus before the
            // window is shown.
            Loaded += (_, _) => ReasonTextBox.Focus();
        }

        /// <summary>
        /// Whitespace is trimmed and null becomes empty, so "  late fill " yields "late fill".
        /// </summary>
        public string ReasonText => ReasonTextBox.Text?.Trim() ?? string.Empty;

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }
    }
}
