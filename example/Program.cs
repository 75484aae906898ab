using System;
using System.Collections.Generic;
using System.Linq;
using NReco.PivotData;
using NReco.PivotData.Output;
using NReco.PivotData.Tool;

// A handful of sales rows: country, year, amount.
var sales = new[] {
    new Dictionary<string, object> { { "country", "France" }, { "year", 2022 }, { "amount", 120m } },
    new Dictionary<string, object> { { "country", "France" }, { "year", 2023 }, { "amount", 80m } },
    new Dictionary<string, object> { { "country", "Germany" }, { "year", 2023 }, { "amount", 200m } },
    new Dictionary<string, object> { { "country", "Germany" }, { "year", 2023 }, { "amount", 50m } },
    new Dictionary<string, object> { { "country", "Italy" }, { "year", 2021 }, { "amount", 30m } },
};
Func<object, string, object> getValue = (row, field) => ((Dictionary<string, object>)row)[field];

// Group the rows by country and year into count + list aggregators.
var factory = new CompositeAggregatorFactory(new CountAggregatorFactory(), new ListAggregatorFactory());
var groups = new Dictionary<ValueKey, IAggregator>();
foreach (var row in sales) {
    var key = new ValueKey(getValue(row, "country"), getValue(row, "year"));
    if (!groups.TryGetValue(key, out var aggr))
        groups[key] = aggr = factory.Create();
    aggr.Push(row, getValue);
}

// Save the groups as a state: each distinct key once, each value as indexes of its keys.
var keyValues = groups.Keys.SelectMany(k => k.DimKeys).Distinct().ToList();
var state = new PivotDataState(2, keyValues.ToArray(),
    groups.Keys.Select(k => k.DimKeys.Select(d => (uint)keyValues.IndexOf(d)).ToArray()).ToArray(),
    groups.Values.Select(a => a.GetState()).ToArray());
var pvtData = new FixedPivotData(new[] { "country", "year" }, factory, state);

// Keep years after 2021 and the count measure alone.
var slicer = new SlicerFactory().CreateSlicer("{\"Filter\": \"Dimensions[\\\"year\\\"] > 2021\", \"AggregatorIndexes\": [0]}");
var sliced = slicer(pvtData);

new PivotTableJsonWriter(Console.Out).Write(new PivotTable(new[] { "country" }, new[] { "year" }, sliced));
Console.WriteLine();
