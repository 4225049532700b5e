// Stand-in for the Druid.Core library's ObjectBase: a model object that raises PropertyChanged
// when Set changes a backing field.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Druid.Core
{
    public abstract class ObjectBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores value in field and raises PropertyChanged for the property named by the
        /// expression; returns false, raising nothing, when the value is unchanged.
        /// </summary>
        protected bool Set<T>(Expression<Func<T>> propertyExpression, ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(((MemberExpression)propertyExpression.Body).Member.Name));
            return true;
        }
    }
}
