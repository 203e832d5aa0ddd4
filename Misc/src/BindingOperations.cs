/*
 * Keeps values in step with properties of objects that implement INotifyPropertyChanged, finding
 * each property by name through reflection on the object's runtime type. Each SetBinding first
 * pushes the current value, or runs the callback, once. It then subscribes a lambda to
 * PropertyChanged that repeats the push whenever an event names a bound property. The mode
 * overload copies source to target for OneWay and adds a reverse handler for TwoWay. No handler is
 * removed here, so calling SetBinding twice for the same pair adds a second subscription.
 */
using System;
using System.Reflection;
using System.Collections;
using System.ComponentModel;
using System.Linq;

namespace Misc
{
    public class BindingOperations
    {
        /// <summary>
        /// 单项绑定"指定对象的属性"和"list的指定序列的值"
        /// </summary>
        /// <param name="src">指定对象</param>
        /// <param name="srcPropertyName">指定对象属性名称</param>
        /// <param name="target">list</param>
        /// <param name="index">指定index</param>
        public static void SetBinding(INotifyPropertyChanged src, string srcPropertyName, IList target, int index)
        {
            // A name that does not resolve returns before anything is written or subscribed, so
            // the binding silently does nothing.
            PropertyInfo pi_s = src.GetType().GetProperty(srcPropertyName);
            if (pi_s == null)
                return;

            object oldSrc = pi_s.GetValue(src, null);
            // The indexer assigns rather than inserts, so index must address an element that
            // already exists in target.
            target[index] = oldSrc;

            // The lambda captures target and index, so src's event keeps the list reachable for as
            // long as src lives.
            src.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == srcPropertyName)
                {
                    object newsrc = pi_s.GetValue(src, null);
                    target[index] = newsrc;
                }
            };
        }


        /// <summary>
        /// 单项绑定"指定对象的属性"和"方法"
        /// </summary>
        /// <param name="src">指定对象</param>
        /// <param name="srcPropertyName">指定对象属性名称</param>
        /// <param name="func">方法</param>
        public static void SetBinding(INotifyPropertyChanged src, string srcPropertyName, Action func)
        {
            // The callback runs once right away so whatever it updates starts consistent; an
            // exception thrown here escapes before the handler is attached.
            func();
            src.PropertyChanged += (s, e) =>
            {
                if (srcPropertyName == e.PropertyName)
                {
                    func();
                }
            };
        }


        /// <summary>
        /// 单项绑定"指定对象的属性"和"方法"
        /// </summary>
        /// <param name="src">指定对象</param>
        /// <param name="srcPropertyNames">指定对象属性名称数组</param>
        /// <param name="func">方法</param>
        public static void SetBinding(INotifyPropertyChanged src, string[] srcPropertyNames, Action func)
        {
            func();
            src.PropertyChanged += (s, e) =>
            {
                // Names are compared with ordinal string equality, so case matters; one event runs
                // func at most once even if several names are listed.
                if (srcPropertyNames.Contains(e.PropertyName))
                {
                    func();
                }
            };
        }


        /// <summary>
        /// 绑定
        /// </summary>
        /// <param name="src">源控件</param>
        /// <param name="srcPropertyName">源控件的属性名</param>
        /// <param name="target">目标对象</param>
        /// <param name="targetPropertyName">目标对象的的属性名</param>
        public static void SetBinding(INotifyPropertyChanged src, string srcPropertyName, INotifyPropertyChanged target, string targetPropertyName)
        {
            SetBinding(src, srcPropertyName, target, targetPropertyName, BindingMode.OneWay);
        }

        /// <summary>
        /// 绑定
        /// </summary>
        /// <param name="src">源控件</param>
        /// <param name="srcPropertyName">源控件的属性名</param>
        /// <param name="target">目标对象</param>
        /// <param name="targetPropertyName">目标对象的的属性名</param>
        /// <param name="mode">绑定方式</param>
        public static void SetBinding(INotifyPropertyChanged src, string srcPropertyName, INotifyPropertyChanged target, string targetPropertyName, BindingMode mode)
        {
            PropertyInfo pi_s = src.GetType().GetProperty(srcPropertyName);
            PropertyInfo pi_t = target.GetType().GetProperty(targetPropertyName);

            // Both names must resolve; if either is missing, nothing is copied and no handler is
            // attached.
            if (pi_s == null || pi_t == null)
                return;
            // A BindingMode value outside the two declared members matches no case, and the call
            // does nothing.
            switch (mode)
            {
                case BindingMode.OneWay:
                    {
                        object srcOldValue = pi_s.GetValue(src, null);
                        // Values pass through as object without conversion, so the target property
                        // must accept the source property's type or SetValue throws.
                        pi_t.SetValue(target, srcOldValue, null);

                        src.PropertyChanged += (s, e) =>
                        {
                            if (e.PropertyName == srcPropertyName)
                            {
                                object srcNewValue = pi_s.GetValue(src, null);
                                pi_t.SetValue(target, srcNewValue, null);
                            }
                        };
                        break;
                    }
                case BindingMode.TwoWay:
                    {
                        object srcOldValue = pi_s.GetValue(src, null);
                        // At setup the source value wins, because the target is overwritten with
                        // it before either handler exists.
                        pi_t.SetValue(target, srcOldValue, null);

                        src.PropertyChanged += (s, e) =>
                        {
                            if (e.PropertyName == srcPropertyName)
                            {
                                object srcNewValue = pi_s.GetValue(s, null);
                                pi_t.SetValue(target, srcNewValue, null);
                            }
                        };
                        // The reverse handler writes the target's new value back into src, which
                        // makes the binding two-way.
                        target.PropertyChanged += (s, e) =>
                        {
                            if (e.PropertyName == targetPropertyName)
                            {
                                object targetNewValue = pi_t.GetValue(s, null);
                                pi_s.SetValue(src, targetNewValue, null);
                            }

                        };
                        break;
                    }
            }
        }
        public enum BindingMode
        {
            TwoWay,     //双向绑定
            OneWay      //单向绑定
        }
    }
}
