namespace NReco.PivotData
{
    /// <summary>
    /// Wrapper for IPivotData with named dimensions axis and fixed aggregator.
    /// </summary>
    public interface IPivotTable 
    {
        string[] Columns { get; }
        string[] Rows { get; }

	ValueKey[] ColumnKeys { get; }
	ValueKey[] RowKeys { get; }

	IPivotData PivotData { get; }

        IAggregator GetValue(ValueKey rowKey, ValueKey colKey);
    }
}
