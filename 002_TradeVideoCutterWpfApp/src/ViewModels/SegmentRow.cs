/*
 * Bindable row for one trade segment, holding an include flag, trade details as display text, and
 * pre and post seconds. Every setter goes through SetProperty, so bound views update and assigning
 * an unchanged value raises nothing.
 */
using TradeVideoCutter.WpfApp.Utils;

namespace TradeVideoCutter.WpfApp.ViewModels;

public sealed class SegmentRow : ObservableObject
{
    private bool _include = true;
    private int _tradeNumber;
    private string _symbol = "";
    /// <summary>
    /// Times and P&amp;L are kept as text; nothing here parses or checks them.
    /// </summary>
    private string _entryTimeText = "";
    private string _exitTimeText = "";
    /// <summary>
    /// A row that never has these assigned gets 5 and 15 seconds, not the 60 and 60 that
    /// AppSettings starts with.
    /// </summary>
    private int _preSeconds = 5;
    private int _postSeconds = 15;
    private string _totalPnlText = "";
    private string _resultTag = "";
    private string _notes = "";

    public bool Include
    {
        get => _include;
        set => SetProperty(ref _include, value);
    }

    public int TradeNumber
    {
        get => _tradeNumber;
        set => SetProperty(ref _tradeNumber, value);
    }

    public string Symbol
    {
        get => _symbol;
        set => SetProperty(ref _symbol, value);
    }

    public string EntryTimeText
    {
        get => _entryTimeText;
        set => SetProperty(ref _entryTimeText, value);
    }

    public string ExitTimeText
    {
        get => _exitTimeText;
        set => SetProperty(ref _exitTimeText, value);
    }

    public int PreSeconds
    {
        get => _preSeconds;
        set => SetProperty(ref _preSeconds, value);
    }

    public int PostSeconds
    {
        get => _postSeconds;
        set => SetProperty(ref _postSeconds, value);
    }

    public string TotalPnlText
    {
        get => _totalPnlText;
        set => SetProperty(ref _totalPnlText, value);
    }

    public string ResultTag
    {
        get => _resultTag;
        set => SetProperty(ref _resultTag, value);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value);
    }
}
