using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Install
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// The lambda must be a direct member access such as () =&gt; Name. Any other body fails
        /// the MemberExpression cast with InvalidCastException.
        /// </summary>
        protected void RaisePropertyChanged<T>(Expression<Func<T>> action)
        {
            string propertyname = GetPropertyName<T>(action);
            this.RaisePropertyChanged(propertyname);
        }

        private static string GetPropertyName<T>(Expression<Func<T>> action)
        {
            // 属性表达式
            var expression = (MemberExpression)action.Body;
            // 属性名称
            string propertyName = expression.Member.Name;
            return propertyName;
        }

        /// <summary>
        /// Public so that code outside the view model can raise notifications, and the event fires
        /// only when a handler is attached.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                // 引发PropertyChanged事件
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

       public event PropertyChangedEventHandler PropertyChanged;
    }
}
