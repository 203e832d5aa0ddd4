// Stand-in for LiveCharts.ChartValues<T> (the chart package is not served here): only the members
// that JalteTra.UI calls, an observable list of chart points with AddRange.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LiveCharts
{
    public class ChartValues<T> : ObservableCollection<T>
    {
        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
                Add(item);
        }
    }
}
