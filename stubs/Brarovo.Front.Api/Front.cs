// Stand-in of the POS front program: in-memory orders, payment types, registries, printers, view
// manager, log and notifications behind PluginContext, and the front's own actions (what a
// cashier's screens would start) as plain methods. No real front runs on these machines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    /// <summary>
    /// Constructing StandInFront points every PluginContext service at that instance, so one must
    /// exist before plug-in code runs, and the last one built wins. Orders live as records behind
    /// one lock; the plug-in receives OrderView snapshots holding copies of the payment items, so
    /// later changes never show in an order it already holds. Edit sessions only queue closures,
    /// which SubmitChanges applies in order under the lock. FrontEvent.Raise calls a copy of the
    /// handler list and returns every result. Outputs pile up in lists (printed documents,
    /// messages, popups, slips), and input dialogs dequeue pre-queued numbers, throwing when none
    /// is left.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; internal set; }
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }
    }

    /// <summary>The front's licence check: this stand-in has no licences, so it always refuses.</summary>
    public static class LicenseStandIn
    {
        public static bool IsModuleLicensed(int moduleId) => false;
    }

    /// <summary>A front notification: the plug-in subscribes, the front's own actions raise it.</summary>
    public sealed class FrontEvent<TArg, TResult>
    {
        readonly List<Func<TArg, TResult>> handlers = new List<Func<TArg, TResult>>();

        public IDisposable Subscribe(Func<TArg, TResult> handler)
        {
            lock (handlers) handlers.Add(handler);
            return new Registration(() => { lock (handlers) handlers.Remove(handler); });
        }

        public IDisposable Subscribe(Action<TArg> handler) => Subscribe(arg => { handler(arg); return default(TResult); });

        public List<TResult> Raise(TArg arg)
        {
            Func<TArg, TResult>[] current;
            lock (handlers) current = handlers.ToArray();
            return current.Select(h => h(arg)).ToList();
        }

        public int Count { get { lock (handlers) return handlers.Count; } }
    }

    sealed class Registration : IDisposable
    {
        Action onDispose;
        public Registration(Action onDispose) { this.onDispose = onDispose; }
        public void Dispose() { onDispose?.Invoke(); onDispose = null; }
    }

    sealed class ConsoleLog : ILog
    {
        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);
        static void Write(string level, string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}");
    }

    sealed class Entity : IPaymentType, IPointOfSale, ITerminal, IUser, ICredentials, ICashRegisterInfo, IPrinterRef
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    sealed class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsProcessed { get; set; }
        public PaymentItem Copy() => (PaymentItem)MemberwiseClone();
    }

    sealed class OrderRecord
    {
        public Guid Id = Guid.NewGuid();
        public int Number;
        public decimal ResultSum;
        public bool Delivery;
        public OrderStatus Status = OrderStatus.New;
        public List<PaymentItem> Payments = new List<PaymentItem>();
        public Dictionary<string, string> ExternalData = new Dictionary<string, string>();
    }

    /// <summary>What the plug-in gets for an order: a snapshot taken at the call.</summary>
    class OrderView : IOrder
    {
        public OrderView(OrderRecord r)
        {
            Id = r.Id; Number = r.Number; Status = r.Status; ResultSum = r.ResultSum;
            Payments = r.Payments.Select(p => p.Copy()).ToList();
            ProcessedPaymentsSum = r.Payments.Where(p => p.IsProcessed).Sum(p => p.Sum);
        }
        public Guid Id { get; }
        public int Number { get; }
        public OrderStatus Status { get; }
        public decimal ResultSum { get; }
        public decimal ProcessedPaymentsSum { get; }
        public IReadOnlyList<IPaymentItem> Payments { get; }
    }

    sealed class DeliveryOrderView : OrderView, IDeliveryOrder
    {
        public DeliveryOrderView(OrderRecord r) : base(r) { }
    }

    sealed class EditSession : IEditSession
    {
        public readonly List<Action> Changes = new List<Action>();
        readonly StandInFront front;
        public EditSession(StandInFront front) { this.front = front; }

        public void AddPaymentItem(decimal sum, string additionalData, IPaymentType paymentType, IOrder order, IUser cashier) =>
            Changes.Add(() => front.Record(order.Id).Payments.Add(new PaymentItem { Type = paymentType, Sum = sum }));

        public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order) =>
            Changes.Add(() => front.Record(order.Id).Payments.First(p => p.Id == paymentItem.Id).Sum = sum);

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) =>
            Changes.Add(() => front.Record(order.Id).Payments.RemoveAll(p => p.Id == paymentItem.Id));
    }

    /// <summary>Answers input dialogs with the numbers its caller queued; keeps the popups shown.</summary>
    public sealed class StandInViewManager : IViewManager
    {
        public Queue<int> NumberAnswers { get; } = new Queue<int>();
        public List<string> Popups { get; } = new List<string>();

        public InputDialogResult ShowInputDialog(string caption, InputDialogTypes type, int? initialValue) =>
            new NumberInputDialogResult(NumberAnswers.Dequeue());

        public void ShowOkPopup(string title, string message)
        {
            lock (Popups) Popups.Add(title + ": " + message);
        }
    }

    /// <summary>Keeps the slips printed on it.</summary>
    public sealed class StandInReceiptPrinter : IReceiptPrinter
    {
        public List<XElement> Slips { get; } = new List<XElement>();
        public void Print(Document document) { lock (Slips) Slips.Add(document.Doc); }
    }

    public sealed class StandInFront : IOperationService, INotificationService, IIntegrationService
    {
        readonly object sync = new object();
        readonly string dataDirectory;
        readonly List<OrderRecord> orders = new List<OrderRecord>();
        readonly List<Entity> paymentTypes = new List<Entity>
        {
            new Entity { Name = "Наличные" },
            new Entity { Name = "KaspiSbp", PaymentSystemKey = "KaspiSbp" },
        };
        readonly Entity terminal = new Entity { Name = "terminal" }, user = new Entity { Name = "cashier" };
        readonly Entity pointOfSale = new Entity(), cashRegister = new Entity();
        readonly Entity reportPrinter = new Entity { Name = "report" }, receiptChequePrinter = new Entity { Name = "receipt" };
        readonly Dictionary<string, Action<ValueTuple<IViewManager, IReceiptPrinter>>> buttons = new Dictionary<string, Action<ValueTuple<IViewManager, IReceiptPrinter>>>();
        readonly Dictionary<string, Func<ValueTuple<Guid>, string>> externalOperations = new Dictionary<string, Func<ValueTuple<Guid>, string>>();

        public StandInFront(string dataDirectory)
        {
            this.dataDirectory = dataDirectory;
            PluginContext.Log = new ConsoleLog();
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
        }

        public StandInViewManager ViewManager { get; } = new StandInViewManager();
        public StandInReceiptPrinter ReceiptPrinter { get; } = new StandInReceiptPrinter();
        /// <summary>Documents printed through Operations.Print, with the printer's name.</summary>
        public List<(string Printer, XElement Document)> Printed { get; } = new List<(string, XElement)>();
        /// <summary>Messages shown to the cashier: kind ("error", "warning", "notification") and text.</summary>
        public List<(string Kind, string Text)> Messages { get; } = new List<(string, string)>();
        public List<IPaymentProcessor> PaymentSystems { get; } = new List<IPaymentProcessor>();
        public List<IChequeTaskProcessor> ChequeTaskProcessors { get; } = new List<IChequeTaskProcessor>();
        public IReadOnlyCollection<string> PluginButtons { get { lock (sync) return buttons.Keys.ToList(); } }
        public IReadOnlyCollection<string> ExternalOperations { get { lock (sync) return externalOperations.Keys.ToList(); } }

        public FrontEvent<Guid, BillCheque> BillChequePrinting { get; } = new FrontEvent<Guid, BillCheque>();
        public FrontEvent<Guid, CashCheque> CashChequePrinting { get; } = new FrontEvent<Guid, CashCheque>();
        public FrontEvent<ValueTuple<IReceiptPrinter, IViewManager>, object> CafeSessionClosing { get; } = new FrontEvent<ValueTuple<IReceiptPrinter, IViewManager>, object>();

        public string GetDataStorageDirectoryPath() => dataDirectory;

        internal OrderRecord Record(Guid orderId)
        {
            lock (sync) return orders.FirstOrDefault(o => o.Id == orderId);
        }

        static OrderView View(OrderRecord r) => r.Delivery ? new DeliveryOrderView(r) : new OrderView(r);

        IPaymentProcessor ProcessorOf(IPaymentType type)
        {
            var key = ((Entity)type).PaymentSystemKey;
            lock (sync) return PaymentSystems.FirstOrDefault(p => p.PaymentSystemKey == key);
        }

        IDisposable Register<T>(List<T> list, T item)
        {
            lock (sync) list.Add(item);
            return new Registration(() => { lock (sync) list.Remove(item); });
        }

        #region IOperationService

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string name) => paymentTypes.Where(t => name == null || t.Name == name).ToList();
        public ITerminal GetHostTerminal() => terminal;

        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new InvalidOperationException($"Order {orderId} not found");

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (sync)
            {
                var record = Record(orderId);
                return record == null ? null : View(record);
            }
        }

        public IDeliveryOrder GetDeliveryOrderById(Guid orderId) => (IDeliveryOrder)GetOrderById(orderId);
        public ICredentials AuthenticateByPin(string pin) => user;
        public IEditSession CreateEditSession() => new EditSession(this);

        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            lock (sync) ((EditSession)editSession).Changes.ForEach(change => change());
        }

        public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            var edit = new EditSession(this);
            edit.ChangePaymentItemSum(sum, minSum, maxSum, paymentItem, order);
            SubmitChanges(edit, credentials);
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            var edit = new EditSession(this);
            edit.DeletePaymentItem(paymentItem, order);
            SubmitChanges(edit, credentials);
        }

        /// <summary>
        /// Each unprocessed payment of a registered payment system is processed silently through
        /// it; then the order is closed and its cash cheque printed.
        /// </summary>
        public void PayOrder(IOrder order, bool silently, ICredentials credentials)
        {
            var record = Record(order.Id);
            foreach (var item in View(record).Payments.Where(p => !p.IsProcessed))
            {
                var processor = ProcessorOf(item.Type);
                if (processor != null)
                {
                    if (!processor.CanPaySilently(item.Sum, order.Id, item.Type.Id, null))
                        throw new PaymentActionFailedException($"Оплата {item.Type.Name} не может быть проведена без участия кассира");
                    processor.PaySilently(item.Sum, View(record), item, Guid.NewGuid(), pointOfSale, user, ReceiptPrinter, null);
                }
                lock (sync) record.Payments.First(p => p.Id == item.Id).IsProcessed = true;
            }
            lock (sync) record.Status = OrderStatus.Closed;
            CashChequePrinting.Raise(order.Id);
        }

        public IPrinterRef GetReportPrinter() => reportPrinter;
        public IPrinterRef TryGetReceiptChequePrinter(bool throwIfMissing) => receiptChequePrinter;

        public void Print(IPrinterRef printer, XElement document, bool throwOnError = true)
        {
            lock (Printed) Printed.Add((printer.Name, document));
        }

        public void AddErrorMessage(string message, string source) => AddMessage("error", message);
        public void AddWarningMessage(string message, string source, TimeSpan? timeout = null) => AddMessage("warning", message);
        public void AddNotificationMessage(string message, string source) => AddMessage("notification", message);

        void AddMessage(string kind, string text)
        {
            PluginContext.Log.Info($"[{kind}] {text}");
            lock (Messages) Messages.Add((kind, text));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<ValueTuple<IViewManager, IReceiptPrinter>> handler)
        {
            lock (sync) buttons[caption] = handler;
            return new Registration(() => { lock (sync) buttons.Remove(caption); });
        }

        public IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<ValueTuple<Guid>, string> handler)
        {
            var key = serviceName + "/" + operationName;
            lock (sync) externalOperations[key] = handler;
            return new Registration(() => { lock (sync) externalOperations.Remove(key); });
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor) => Register(PaymentSystems, paymentProcessor);
        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor) => Register(ChequeTaskProcessors, chequeTaskProcessor);

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (sync) return Record(order.Id).ExternalData.TryGetValue(key, out var value) ? value : null;
        }

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials)
        {
            lock (sync) Record(order.Id).ExternalData[key] = value;
        }

        #endregion

        #region The front's own actions

        public Guid CreateOrder(decimal resultSum, bool delivery = false)
        {
            lock (sync)
            {
                var record = new OrderRecord { Number = orders.Count + 1, ResultSum = resultSum, Delivery = delivery };
                orders.Add(record);
                return record.Id;
            }
        }

        /// <summary>Prints the order's bill: the subscribers' bill cheques that are not null.</summary>
        public List<BillCheque> PrintBill(Guid orderId)
        {
            lock (sync) Record(orderId).Status = OrderStatus.Bill;
            return BillChequePrinting.Raise(orderId).Where(c => c != null).ToList();
        }

        /// <summary>
        /// The payment screen: the payment system collects its data, the item is added (processed at
        /// once where no payment system stands behind the type, as cash is), then it is told.
        /// </summary>
        public void AddPayment(Guid orderId, string paymentTypeName, decimal sum)
        {
            var type = paymentTypes.First(t => t.Name == paymentTypeName);
            var processor = ProcessorOf(type);
            processor?.CollectData(orderId, type.Id, user, ReceiptPrinter, ViewManager, null);
            var item = new PaymentItem { Type = type, Sum = sum, IsProcessed = processor == null };
            lock (sync) Record(orderId).Payments.Add(item);
            processor?.OnPaymentAdded(GetOrderById(orderId), item.Copy(), user, this, ReceiptPrinter, ViewManager, null);
        }

        public void PayOrder(Guid orderId) => PayOrder(GetOrderById(orderId), false, user);

        public void PressPluginButton(string caption)
        {
            Action<ValueTuple<IViewManager, IReceiptPrinter>> handler;
            lock (sync) handler = buttons[caption];
            handler((ViewManager, ReceiptPrinter));
        }

        public string CallExternalOperation(string serviceName, string operationName, Guid orderId)
        {
            Func<ValueTuple<Guid>, string> handler;
            lock (sync) handler = externalOperations[serviceName + "/" + operationName];
            return handler(ValueTuple.Create(orderId));
        }

        public void CloseShift() => CafeSessionClosing.Raise((ReceiptPrinter, ViewManager));

        /// <summary>Prints the return cheque of a past order paid by the named payment type.</summary>
        public void PrintReturnCheque(Guid pastOrderId, string paymentTypeName, decimal sum)
        {
            var task = new ChequeTask();
            task.CardPayments.Add(new ChequeCardPayment { Name = paymentTypeName, Sum = sum });
            var extensions = new CashRegisterChequeExtensions { PastOrderId = pastOrderId };
            IChequeTaskProcessor[] processors;
            lock (sync) processors = ChequeTaskProcessors.ToArray();
            foreach (var processor in processors)
                processor.BeforeDoChequeAction(task, cashRegister, extensions, ViewManager);
        }

        #endregion
    }
}
