/*
 * Wraps one reward product together with a flag recording whether it has already been added to the
 * order. The product is fixed at construction and cannot be null. Added is a dependency property,
 * so anything bound to it can follow its changes.
 */
namespace Brarovo.CashServer.PaymentSystem.jalneLio.Models
{
    using System;
    using System.Windows;
    using Brarovo.Front.Common.Ui.MvcFramework;
    using Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface;
    using Brarovo.CashServer.Services.Data;

    /// <summary>
    /// Модель представления бесплатного продукта-вознаграждения.
    /// </summary>
    public sealed class JalneLioFreeProductModel : ModelBase<JalneLioFreeProductModel>, IJalneLioFreeProductModel
    {
        #region Fields

        /// <summary>
        /// Defaults to false, so a new wrapper starts as not yet added.
        /// </summary>
        public static readonly DependencyProperty AddedProperty = Register(o => o.Added, false);

        #endregion

        #region Constructors and Destructors

        public JalneLioFreeProductModel(IProduct product)
        {
            // Rejecting null here means readers of Product can rely on it being set, since its
            // setter is private and used only in this constructor.
            if (product == null)
            {
                throw new ArgumentNullException("product");
            }

            this.Product = product;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Флаг, который указывает что бесплатный продукт уже был добавдлен в заказ
        /// </summary>
        public bool Added
        {
            get
            {
                return (bool)GetValue(AddedProperty);
            }
            set
            {
                SetValue(AddedProperty, value);
            }
        }

        public IProduct Product { get; private set; }

        #endregion
    }
}
