// Stand-in for the host's MVC model bases, dependency tracking and value-input models (Brarovo.Front.Common.Ui.MvcFramework.*); WPF dependency objects that compile here but cannot run under Mono.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using Brarovo.CashServer.Services;
using Brarovo.Front.Common.Ui.CustomControls.Numpad;
using Brarovo.Front.Common.Ui.DependencyTracking;
using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.ValueInput;

namespace Brarovo.Front.Common.Ui.MvcFramework
{
    /// <summary>A model: a dependency object whose properties are registered from lambdas.</summary>
    public abstract class ModelBase<T> : DependencyObject
        where T : ModelBase<T>
    {
        protected static ServiceFactory Services
        {
            get { return ServiceFactory.Instance; }
        }

        protected static DependencyProperty Register<TProperty>(Expression<Func<T, TProperty>> property)
        {
            return DependencyProperty.Register(GetName(property), typeof(TProperty), typeof(T));
        }

        protected static DependencyProperty Register<TProperty>(Expression<Func<T, TProperty>> property, TProperty defaultValue)
        {
            return DependencyProperty.Register(GetName(property), typeof(TProperty), typeof(T),
                new PropertyMetadata(defaultValue));
        }

        protected static DependencyProperty Register<TProperty>(
            Expression<Func<T, TProperty>> property,
            Action<T, DpChangedEventArgs<TProperty>> changed)
        {
            return DependencyProperty.Register(GetName(property), typeof(TProperty), typeof(T),
                new PropertyMetadata(default(TProperty), (o, e) => changed((T)o,
                    new DpChangedEventArgs<TProperty>((TProperty)e.OldValue, (TProperty)e.NewValue))));
        }

        protected static DependencyPropertyKey RegisterReadOnly<TProperty>(Expression<Func<T, TProperty>> property)
        {
            return DependencyProperty.RegisterReadOnly(GetName(property), typeof(TProperty), typeof(T),
                new PropertyMetadata(default(TProperty)));
        }

        protected void StartTracking(DependenciesTracker<T> tracker)
        {
            tracker.Start((T)this);
        }

        private static string GetName<TProperty>(Expression<Func<T, TProperty>> property)
        {
            var body = property.Body as MemberExpression;
            if (body == null)
                throw new ArgumentException("A property access is expected.", nameof(property));
            return body.Member.Name;
        }
    }

    /// <summary>A model that owns disposables and releases them with itself.</summary>
    public abstract class DisposableModelBase<T> : ModelBase<T>, IDisposable
        where T : DisposableModelBase<T>
    {
        private readonly List<IDisposable> disposables = new List<IDisposable>();

        protected TDisposable AddDisposable<TDisposable>(TDisposable disposable)
            where TDisposable : IDisposable
        {
            disposables.Add(disposable);
            return disposable;
        }

        public void Dispose()
        {
            DisposeCore();
        }

        protected virtual void DisposeCore()
        {
            foreach (var disposable in Enumerable.Reverse(disposables))
                disposable.Dispose();
            disposables.Clear();
        }
    }

    /// <summary>Creates the value-input (numpad) models.</summary>
    public static class ModelFactory
    {
        public static IDigitStringValueInputModel GetDigitStringValueInput(int maxLength = 20)
        {
            return new DigitStringValueInputModel(maxLength);
        }

        public static IMoneyValueInputModel GetMoneyValueInput(
            decimal maxValue = 9999999999m, decimal minValue = decimal.Zero, decimal initialValue = decimal.Zero,
            bool allowNegative = false)
        {
            return new MoneyValueInputModel(maxValue, minValue, initialValue);
        }
    }
}

namespace Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.ValueInput
{
    /// <summary>What every numpad model shows: the typed text.</summary>
    public interface IBaseValueInputModel : INumpadStateProvider, IDisposable
    {
        string StringValue { get; }

        event EventHandler ValueChanged;
    }

    public interface IDigitStringValueInputModel : IBaseValueInputModel
    {
        int MaxLength { get; }

        void SetValue(string value);
    }

    public interface IMoneyValueInputModel : IBaseValueInputModel
    {
        decimal DecimalValue { get; }

        decimal MaxValue { get; set; }

        void SetValue(decimal value);
    }

    internal abstract class ValueInputModelBase : IBaseValueInputModel
    {
        private string stringValue = string.Empty;

        public string StringValue
        {
            get { return stringValue; }
            protected set
            {
                stringValue = value ?? string.Empty;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler ValueChanged;

        public void HandleKeyPress(System.Windows.Input.KeyEventArgs e)
        {
        }

        public void Dispose()
        {
            ValueChanged = null;
        }
    }

    internal sealed class DigitStringValueInputModel : ValueInputModelBase, IDigitStringValueInputModel
    {
        public DigitStringValueInputModel(int maxLength)
        {
            MaxLength = maxLength;
        }

        public int MaxLength { get; }

        public void SetValue(string value)
        {
            value = value ?? string.Empty;
            StringValue = value.Length > MaxLength ? value.Substring(0, MaxLength) : value;
        }
    }

    internal sealed class MoneyValueInputModel : ValueInputModelBase, IMoneyValueInputModel
    {
        private readonly decimal minValue;

        public MoneyValueInputModel(decimal maxValue, decimal minValue, decimal initialValue)
        {
            MaxValue = maxValue;
            this.minValue = minValue;
            SetValue(initialValue);
        }

        public decimal DecimalValue { get; private set; }

        public decimal MaxValue { get; set; }

        public void SetValue(decimal value)
        {
            DecimalValue = Math.Max(minValue, Math.Min(MaxValue, value));
            StringValue = DecimalValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces
{
    /// <summary>Dependency properties of the host's model interfaces, for tracked paths.</summary>
    public static class ModelProperties
    {
        public static BaseValueInputProperties GetBaseValueInput()
        {
            return BaseValueInputProperties.Instance;
        }
    }

    public sealed class BaseValueInputProperties
    {
        internal static readonly BaseValueInputProperties Instance = new BaseValueInputProperties();

        private BaseValueInputProperties()
        {
        }

        /// <summary>The path step to IBaseValueInputModel.StringValue.</summary>
        public string StringValue
        {
            get { return nameof(IBaseValueInputModel.StringValue); }
        }
    }
}

namespace Brarovo.Front.Common.Ui.DependencyTracking
{
    /// <summary>Old and new value of a changed dependency property.</summary>
    public sealed class DpChangedEventArgs<T> : EventArgs
    {
        public DpChangedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T OldValue { get; }

        public T NewValue { get; }
    }

    /// <summary>Recomputes read-only properties of a model when the properties they depend on change.</summary>
    public sealed class DependenciesTracker<T>
        where T : DependencyObject
    {
        private readonly List<Action<T>> updates = new List<Action<T>>();

        public DependenciesTracker<T> AddDependency<TValue>(
            DependencyPropertyKey target, Func<T, TValue> calculate, params DependencyProperty[] sources)
        {
            updates.Add(model => model.SetValue(target, calculate(model)));
            return this;
        }

        public DependenciesTracker<T> AddDependency<TValue>(
            DependencyPropertyKey target, Func<T, TValue> calculate, params object[] sources)
        {
            updates.Add(model => model.SetValue(target, calculate(model)));
            return this;
        }

        /// <summary>Computes every tracked property once for the model.</summary>
        internal void Start(T model)
        {
            foreach (var update in updates)
                update(model);
        }
    }
}

namespace Brarovo.Front.Common.Ui.Core.Collections
{
    /// <summary>An observable collection the views bind to.</summary>
    public class ObservableCollectionEx<T> : ObservableCollection<T>
    {
    }
}
