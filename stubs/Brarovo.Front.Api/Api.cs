// Stand-in of the POS front program's API (Brarovo.Front.Api): only the types and members that the
// plug-in calls or implements, written from those calls. The behaviour behind them is in Front.cs.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    /// <summary>
    /// Declares, as bare signatures, the contracts the plug-in sees: the log, integration,
    /// notification and operation services, order, payment and printer shapes, the
    /// payment-processor and cheque-task callbacks, dialog results and exceptions. Its classes only
    /// carry values (the exceptions keep just their message), so what any call does is decided by
    /// whatever implements these interfaces, here the in-memory front.
    /// </summary>
    public interface IFrontPlugin : IDisposable { }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        FrontEvent<Guid, BillCheque> BillChequePrinting { get; }
        FrontEvent<Guid, CashCheque> CashChequePrinting { get; }
        FrontEvent<ValueTuple<IReceiptPrinter, IViewManager>, object> CafeSessionClosing { get; }
    }

    public interface IOperationService
    {
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(string name);
        ITerminal GetHostTerminal();
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IDeliveryOrder GetDeliveryOrderById(Guid orderId);
        ICredentials AuthenticateByPin(string pin);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession editSession, ICredentials credentials);
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void PayOrder(IOrder order, bool silently, ICredentials credentials);
        IPrinterRef GetReportPrinter();
        IPrinterRef TryGetReceiptChequePrinter(bool throwIfMissing);
        void Print(IPrinterRef printer, XElement document, bool throwOnError = true);
        void AddErrorMessage(string message, string source);
        void AddWarningMessage(string message, string source, TimeSpan? timeout = null);
        void AddNotificationMessage(string message, string source);
        IDisposable AddButtonToPluginsMenu(string caption, Action<ValueTuple<IViewManager, IReceiptPrinter>> handler);
        IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<ValueTuple<Guid>, string> handler);
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);
    }
}

namespace Brarovo.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    public class BillCheque { public XElement AfterFooter { get; set; } }
    public class CashCheque { }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IDeliveryOrder : IOrder { }
}

namespace Brarovo.Front.Api.Data.Kitchen
{
    public interface IKitchenOrder
    {
        Guid Id { get; }
        int Number { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IPointOfSale { }
    public interface ITerminal { Guid Id { get; } }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
        bool IsProcessed { get; }
    }

    public interface IPaymentDataContext { }

    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }
}

namespace Brarovo.Front.Api.Data.Print
{
    public abstract class Document { public XElement Doc { get; set; } }
    public class ReceiptSlip : Document { }
    public interface IPrinterRef { string Name { get; } }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser { }
    public interface ICredentials { }
}

namespace Brarovo.Front.Api.Data.View
{
    public enum InputDialogTypes { Text, Numeric }
    public class InputDialogResult { }
    public class NumberInputDialogResult : InputDialogResult
    {
        public NumberInputDialogResult(int number) { Number = number; }
        public int Number { get; }
    }
}

namespace Brarovo.Front.Api.Data.Device
{
    public interface ICashRegisterInfo { }
    public class CashRegisterChequeExtensions { public Guid? PastOrderId { get; set; } }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    public class PostResult { }
    public class BeforeDoChequeActionResult { }
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    public class ChequeCardPayment
    {
        public string Name { get; set; }
        public decimal Sum { get; set; }
    }

    public class ChequeTask
    {
        public List<ChequeCardPayment> CardPayments { get; set; } = new List<ChequeCardPayment>();
    }
}

namespace Brarovo.Front.Api.Devices
{
    public interface IChequeTaskProcessor
    {
        bool IsPrimary { get; }
        BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
        void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager);
        void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
        void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
        void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
        void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
        void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager);
        void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager);
    }
}

namespace Brarovo.Front.Api.Editors
{
    public interface IEditSession
    {
        void AddPaymentItem(decimal sum, string additionalData, IPaymentType paymentType, IOrder order, IUser cashier);
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : this(message, false) { }
        public PaymentActionFailedException(string message, bool canRetry) : base(message) { }
    }

    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException(string message) : base(message) { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }
}

namespace Brarovo.Front.Api.UI
{
    public interface IViewManager
    {
        InputDialogResult ShowInputDialog(string caption, InputDialogTypes type, int? initialValue);
        void ShowOkPopup(string title, string message);
    }

    public interface IReceiptPrinter
    {
        void Print(Document document);
    }
}
