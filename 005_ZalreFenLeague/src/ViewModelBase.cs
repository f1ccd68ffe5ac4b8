using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace ZalreFen.League
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// The lambda must be a plain member access such as () =&gt; Name; any other body fails the
        /// cast in GetPropertyName with InvalidCastException.
        /// </summary>
        protected void RaisePropertyChanged<T>(Expression<Func<T>> action)
        {
            string propertyName = GetPropertyName<T>(action);
            RaisePropertyChanged(propertyName);
        }

        private static string GetPropertyName<T>(Expression<Func<T>> action)
        {
            var expression = (MemberExpression)action.Body;
            return expression.Member.Name;
        }

        public void RaisePropertyChanged(string propertyName)
        {
            // Nothing is raised when there are no subscribers.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
