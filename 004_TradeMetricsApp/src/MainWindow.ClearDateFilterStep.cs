/*
 * Private enum nested in MainWindow that names two steps for clearing the date filter, YearStart
 * and FullyClear, with the explicit values 0 and 1.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using TradeMetricsApp.Models;
using TradeMetricsApp.Services;

namespace TradeMetricsApp;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private enum ClearDateFilterStep
    {
        YearStart = 0,
        FullyClear = 1
    }
}
