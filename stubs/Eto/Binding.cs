// Stand-in for Eto.Forms' data binding: BindDataContext binds a control property to an expression on the
// data context the control inherits. The control takes the value when it is bound and whenever the data context
// raises PropertyChanged; a change of the control writes the value back, converted, where the expression is
// a property path (nested ones too). Other expressions bind one way.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;

namespace Eto.Forms
{
    public static class BindableExtensions
    {
        public static TWidget BindDataContext<TWidget, TContext, TValue>(this TWidget control, Expression<Func<TWidget, TValue>> controlProperty, Expression<Func<TContext, TValue>> contextProperty) where TWidget : Control
        {
            control.AddBinding(new DataBinding(control, controlProperty, contextProperty));
            return control;
        }

        public static void BindDataContext<TValue>(this Control control, IndirectBinding<TValue> controlBinding, IndirectBinding<TValue> contextBinding)
        {
            control.AddBinding(new DataBinding(control, controlBinding.Lambda, contextBinding.Lambda));
        }
    }

    public static class Binding
    {
        public static IndirectBinding<TValue> Property<T, TValue>(Expression<Func<T, TValue>> propertyExpression)
        {
            return new IndirectBinding<TValue>(propertyExpression);
        }
    }

    public class IndirectBinding<T>
    {
        internal IndirectBinding(LambdaExpression lambda)
        {
            Lambda = lambda;
        }

        internal LambdaExpression Lambda { get; }

        // Binds the same way, without a delay
        public IndirectBinding<T> AfterDelay(double delay, bool reset)
        {
            return this;
        }
    }

    internal class DataBinding
    {
        private readonly Control m_control;
        private readonly PropertyInfo m_control_property;
        private readonly LambdaExpression m_context_expression;
        private readonly Delegate m_read;
        private readonly PropertyInfo[] m_path;
        private object m_context;

        public DataBinding(Control control, LambdaExpression controlProperty, LambdaExpression contextProperty)
        {
            m_control = control;
            m_control_property = (PropertyInfo)((MemberExpression)WithoutConversion(controlProperty.Body)).Member;
            m_context_expression = contextProperty;
            m_read = contextProperty.Compile();

            var path = new List<PropertyInfo>();
            var expression = WithoutConversion(contextProperty.Body);
            while (expression is MemberExpression member && member.Member is PropertyInfo property)
            {
                path.Insert(0, property);
                expression = WithoutConversion(member.Expression);
            }
            m_path = expression is ParameterExpression ? path.ToArray() : null;
        }

        public void Read(object context)
        {
            if (!m_context_expression.Parameters[0].Type.IsInstanceOfType(context))
            {
                return;
            }
            m_context = context;
            m_control_property.SetValue(m_control, To(m_read.DynamicInvoke(context), m_control_property.PropertyType));
        }

        public void Write(string controlPropertyName)
        {
            if (m_path == null || m_context == null || controlPropertyName != m_control_property.Name)
            {
                return;
            }
            var target = m_context;
            for (var i = 0; i < m_path.Length - 1; i++)
            {
                target = m_path[i].GetValue(target);
            }
            var last = m_path[m_path.Length - 1];
            if (last.CanWrite)
            {
                last.SetValue(target, To(m_control_property.GetValue(m_control), last.PropertyType));
            }
        }

        private static Expression WithoutConversion(Expression expression)
        {
            return expression is UnaryExpression unary && expression.NodeType == ExpressionType.Convert ? WithoutConversion(unary.Operand) : expression;
        }

        private static object To(object value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return value == null || type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
