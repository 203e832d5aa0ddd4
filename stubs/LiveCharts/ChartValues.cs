// Stand-in for LiveCharts.ChartValues<T> (the chart package is not served here): only the members
// that JalteTra.UI calls, an observable list of chart points with AddRange. Clear and AddRange may be
// called from any thread; the change is made on the thread that made the list (its Dispatcher), as a
// list bound in WPF needs.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace LiveCharts
{
    public class ChartValues<T> : ObservableCollection<T>
    {
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

        protected override void ClearItems()
        {
            if (dispatcher.CheckAccess())
                base.ClearItems();
            else
                dispatcher.Invoke(base.ClearItems);
        }

        public void AddRange(IEnumerable<T> items)
        {
            if (!dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => AddRange(items));
                return;
            }
            foreach (var item in items)
                Add(item);
        }
    }
}
