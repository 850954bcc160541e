/*
 * Connects a Kaspi QR payment service to the front host. When a bill cheque prints, it creates a
 * QR for the order and keeps a record of each QR in a JSON-backed list. A timer polls the bank
 * until each payment is confirmed, cancelled or timed out, then attaches the Kaspi payment and
 * pays the order. The constructor wires cheque notifications, a menu button that binds the device
 * to a trade point, external operations that return QR tokens and statuses, the payment processor
 * and the timer, and pushes each subscription onto a stack that Dispose unwinds. The records in
 * Storage are shared by the cheque handlers, the external operations and the timer callback, and
 * each record's status decides whether the timer still polls it.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.KaspiQrPlugin;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;

namespace Brarovo.Front.Api.KaspiSbpPlugin
{
    /// <summary>
    /// Storage, paymentProcessor and PaymentType are static so the static helpers and the timer
    /// callback reach them; building another instance replaces Storage and paymentProcessor.
    /// </summary>
    [PluginLicenseModuleId(21060418)]
    public class KaspiSbpPlugin : IFrontPlugin, IDisposable
    {
        // Список подписок на события
        readonly Stack<IDisposable> subscriptions;

        /// <summary>
        /// Drives state_callback; each pass parks it for an hour and the finally block restores the
        /// interval, so passes do not overlap.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Set only on the thread InitializeUiDispatcher starts, so ShutdownUiDispatcher stops only
        /// an Application this plug-in created.
        /// </summary>
        private static bool ownsUiDispatcher;

        /// <summary>
        /// Records keyed by order id, persisted to data.json; it is assigned in the constructor, so
        /// every static member that reads it needs an instance to have been built first.
        /// </summary>
        public static ListStorage<SbpData> Storage { get; set; }
        /// <summary>
        /// Registered with the host in the constructor; its PaymentSystemName labels the messages
        /// shown to the cashier.
        /// </summary>
        private static KaspiQrPaymentProcessor paymentProcessor;

        public static IPaymentType PaymentType
        {
            get
            {
                // Looked up on every read, so a payment type that is no longer active yields null
                // here; callers compare its Id against order payments.
                return PluginContext.Operations.GetActivePaymentTypes("KaspiSbp")?.FirstOrDefault();
            }
        }

        public void Dispose()
        {
            // The timer goes first so no new polling pass starts while the subscriptions are torn
            // down.
            timer.Dispose();
            // Popping the stack releases subscriptions in the reverse of the order the constructor
            // pushed them.
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
            ShutdownUiDispatcher();
        }

        public KaspiSbpPlugin()
        {
            Storage = new ListStorage<SbpData>("data.json");
            subscriptions = new Stack<IDisposable>();
            PluginContext.Log.Info($"KaspiQrPlugin started...");
            // Sets TLS 1.2 process-wide through ServicePointManager, so it covers the later SBP
            // requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Bill cheque printing creates the QR; cash cheque printing cancels a record whose
            // order was settled without the Kaspi payment.
            subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(BillCheque));
            subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(CashCheque));

            subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("KaspiQr: Номер заведения", delegate (System.ValueTuple<IViewManager, IReceiptPrinter> callback)
            {
                int? oldTradePointId = null;
                // The dialog is prefilled with the stored trade point only when that setting
                // parses as an integer; otherwise it opens empty.
                if (int.TryParse(Properties.Settings.Default.trade_point_id, out int tradePointId))
                    oldTradePointId = tradePointId;
                var inputRes = (NumberInputDialogResult)callback.Item1.ShowInputDialog("Введите номер торговой точки", InputDialogTypes.Numeric, oldTradePointId);

                var newTradePointId = inputRes.Number;
                // Zero and negative numbers are refused and no setting changes; 1 is accepted.
                if (newTradePointId < 1)
                {
                    callback.Item1.ShowOkPopup("Неверное значение", "Введите значение больше 1");
                    return;
                }

                PluginContext.Log.Info($"New TradePointId: {newTradePointId}, previous: {oldTradePointId}");

                // device_id isn't needed to change if it already exists
                string deviceId;
                if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.device_id))
                {
                    deviceId = Properties.Settings.Default.device_id;
                }
                else
                {
                    // With no stored device_id, the id is the trade point number followed by the
                    // host terminal id as text; a null terminal adds nothing, so trade point 12
                    // gives just "12".
                    deviceId = newTradePointId + PluginContext.Operations.GetHostTerminal()?.Id.ToString();
                }
                // Longer ids are cut to their first 40 characters.
                if (deviceId.Length > 40)
                {
                    deviceId = deviceId.Substring(0, 40);
                }
                PluginContext.Log.Info("DeviceId: " + deviceId);

                // The bank binds this device to the new trade point; a failed or empty answer
                // returns before any setting is written.
                DeviceRegisterResponse response = SBP.DeviceRegister(new DeviceRegisterRequest
                {
                    DeviceId = deviceId,
                    TradePointId = newTradePointId.ToString()
                });
                if (response == null || !response.IsSuccess)
                {
                    callback.Item1.ShowOkPopup("Ошибка", $"Не удалось привязать устройство к новой торговой точке. {response?.GetErrorDescription()}");
                    return;
                }

                // Only trade_point_id and device_token are saved; the device id built above is not
                // written back to settings.
                Properties.Settings.Default.trade_point_id = newTradePointId.ToString();
                Properties.Settings.Default.device_token = response.Data.DeviceToken;
                Properties.Settings.Default.Save();
            }));

            subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe((callback) =>
            {
                // At session close, records flagged isOutdated are removed from the list
                // GetAllData returns, and the list is saved.
                Storage.GetAllData().RemoveAll(x => x.isOutdated);
                Storage.Save();
            }));


            // Takes an order id and, blocking the caller, polls the storage every 100 ms for up to
            // 3 seconds until a record for that order has status zero. It then returns that
            // record's QR token, which is null if the response lacks data; with no such record in
            // time it throws NOT FOUND.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "GetSbpPaymentUrl", (callback) => {
                PluginContext.Log.Info("GetSbpPaymentUrl " + callback.Item1);
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                while (stopwatch.Elapsed < TimeSpan.FromSeconds(3))
                {
                    var data = Storage.GetData(callback.Item1);
                    if (data != null && data.status == 0)
                    {
                        return data?.response?.Data?.QrToken;
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
                PluginContext.Log.Info("GetSbpPaymentUrl exception");
                throw new Exception("NOT FOUND");
            }));


            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "SmartGetSbpPaymentUrl", (callback) =>
           {
               PluginContext.Log.Info("SmartGetSbpPaymentUrl " + callback.Item1);
               // Runs the bill-cheque path first so a fresh QR is made; when BillCheque returns
               // early (paid record, zero amount, failed QR request) whatever record already
               // exists is read instead.
               BillCheque(callback.Item1);
               var data = Storage.GetData(callback.Item1);
               // Only the record's existence is checked, so a CANCELED or PAID record's token is
               // returned too.
               if (data != null)
               {
                   return data?.response?.Data?.QrToken;
               }
               throw new Exception("NOT FOUND");
           }));

            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "GetSbpPaymentStatus", (callback) => {
                PluginContext.Log.Info("GetSbpPaymentStatus " + callback.Item1);
                var data = Storage.GetData(callback.Item1);
                // No record, or a record without SbpStatus, reports QRPreparation.
                return data?.SbpStatus?.ToString() ?? SbpStatus.QRPreparation.ToString();
            }));


            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "GetSbpReturnUrl", (callback) => {
                PluginContext.Log.Info("GetSbpReturnUrl " + callback.Item1);
                var order = PluginContext.Operations.TryGetOrderById(callback.Item1);
                if (order == null)
                    throw new Exception("ORDER NOT FOUND");

                // Starts a refund of the order's processed payments sum; the loop then polls every
                // 100 ms for up to 3 seconds for the record to reach CANCELED and returns the
                // refund QR token from returnResponse.
                KaspiQrPaymentProcessor.BasicReturn(order.ProcessedPaymentsSum, order.Id);

                var stopwatch = new Stopwatch();
                stopwatch.Start();
                while (stopwatch.Elapsed < TimeSpan.FromSeconds(3))
                {
                    var data = Storage.GetData(callback.Item1);
                    if (data != null && data.status == OrderStatusEnum.CANCELED)
                    {
                        return data?.returnResponse?.Data?.QrToken;
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
                PluginContext.Log.Info("GetSbpReturnUrl exception");
                throw new Exception("NOT FOUND");
            }));

            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "GetSbpReturnStatus", (callback) => {
                PluginContext.Log.Info("GetSbpReturnStatus " + callback.Item1);
                var data = Storage.GetData(callback.Item1);
                // Falls back to the return QRPreparation value when there is no record or no
                // return status.
                return data?.SbpReturnStatus?.ToString() ?? SbpReturnStatus.QRPreparation.ToString();
            }));

            paymentProcessor = new KaspiQrPaymentProcessor();
            // The first tick fires immediately; later ticks are paced by the interval setting. The
            // timer is stored before it is started, so the first tick finds it.
            timer = new Timer(state_callback);
            timer.Change(TimeSpan.FromSeconds(0), Properties.Settings.Default.interval);

            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor));
            subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor()));
            KaspiQrPlugin.Helper.Hide();

            // Makes sure a WPF Application and its dispatcher exist in the process before the
            // constructor goes on.
            InitializeUiDispatcher();

            // A failed ping only shows a warning; the plug-in keeps running.
            if (Properties.Settings.Default.check_ping)
            {
                CheckPing();
            }
        }

        /// <summary>
        /// Polls the bank for each pending QR record and moves the record's status; on a confirmed
        /// payment it attaches the Kaspi payment, saves the QR with the order and pays it.
        /// </summary>
        private void state_callback(object s)
        {
            try
            {
                // Parks the timer for an hour while this pass runs so a slow pass cannot overlap
                // the next tick.
                timer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));
                // Only records still NEW, not fastfood, and holding a QR response are polled.
                var sbp = Storage.GetAllData().Where(a => a.status == OrderStatusEnum.NEW && !a.fastfood && a.response != null).ToList();
                // Of those, only records whose nextRequest is unset or already due; the rest wait
                // for a later pass.
                sbp = sbp.Where(a => a.nextRequest == null || a.nextRequest <= DateTime.Now).ToList();
                if (sbp.Count == 0)
                {
                    return;
                }

                for (int i = 0; i < sbp.Count; i++)
                {
                    var data = sbp[i];
                    // Делаем запрос
                    var state = SBP.GetState(new StateRequest { QrPaymentId = data.response.Data.QrPaymentId });
                    // requestsCount counts polls in the current bank state; it is reset below when
                    // the state changes and compared against the timeouts.
                    data.requestsCount++;
                    // The next poll for this record is due StatusPollingInterval seconds from now
                    // (5 gives now plus 5 s), however often the timer itself ticks.
                    data.nextRequest = DateTime.Now.AddSeconds(data.response.Data.QrPaymentBehaviorOptions.StatusPollingInterval);
                    var order = PluginContext.Operations.TryGetOrderById(data.orderId);


                    // An order that is gone, closed or deleted, or a bank Error state, ends
                    // polling for this entry; only the Error case with a live order warns the
                    // cashier. An answer with no data leaves the entry to the next pass.
                    if (order == null || order.Status == OrderStatus.Closed || state?.Data?.Status == QrState.Error || order.Status == OrderStatus.Deleted)
                    {
                        PluginContext.Log.Info($"orderId {order?.Id} in status {order?.Status}. {data.orderId} update local status {OrderStatusEnum.CANCELED}");
                        data.status = OrderStatusEnum.CANCELED;
                        data.state = state;
                        data.SbpStatus = SbpStatus.Error;
                        Storage.Save();
                        if (state?.Data?.Status == QrState.Error && order != null)
                        {
                            PluginContext.Operations.AddErrorMessage($"Заказ {order?.Number} не закрыт (заказ отменен клиентом, или возникла ошибка во время проведения операции)", paymentProcessor.PaymentSystemName);
                        }
                    }

                    else if (state?.Data != null)
                    {
                        if (state.Data.Status == QrState.Wait || state.Data.Status == QrState.QrTokenCreated || state.IsServerError)
                        {
                            // A new bank state restarts the count, so each timeout is measured
                            // from when its state began.
                            if (state.Data.Status != data.state?.Data.Status)
                            {
                                data.requestsCount = 0;
                            }
                            if (state.Data.Status == QrState.QrTokenCreated)
                            {
                                data.SbpStatus = SbpStatus.QrTokenCreated;
                            }
                            else
                            {
                                data.SbpStatus = SbpStatus.Wait;
                            }
                            data.state = state;
                            PluginContext.Log.Info($"Will send next request at {data.nextRequest}. Requests count: {data.requestsCount}");

                            // Timeouts become poll counts by integer division: a scan timeout of
                            // 180 with a polling interval of 5 allows 36, and the record is
                            // cancelled once requestsCount passes 36. A polling interval of zero
                            // throws here, and the outer catch ends the whole pass.
                            int qrTimeout = data.response.Data.QrPaymentBehaviorOptions.QrCodeScanWaitTimeout / data.response.Data.QrPaymentBehaviorOptions.StatusPollingInterval;
                            int paymentTimeout = data.response.Data.QrPaymentBehaviorOptions.PaymentConfirmationTimeout / data.response.Data.QrPaymentBehaviorOptions.StatusPollingInterval;

                            if (state.Data.Status == QrState.QrTokenCreated &&
                                data.requestsCount > qrTimeout)
                            {
                                PluginContext.Log.Info($"QrTokenCreated max requests Count. update status to {OrderStatusEnum.CANCELED}");
                                data.SbpStatus = SbpStatus.QRCodeGenerationError;
                                data.status = OrderStatusEnum.CANCELED;
                            }

                            if (state.Data.Status == QrState.Wait &&
                                data.requestsCount > paymentTimeout)
                            {
                                PluginContext.Log.Info($"Wait max requests Count. update status to {OrderStatusEnum.CANCELED}");
                                data.SbpStatus = SbpStatus.Error;
                                data.status = OrderStatusEnum.CANCELED;
                            }

                            // Saved whether or not a timeout fired, so the new count, state and
                            // nextRequest are written out too.
                            Storage.Save();

                        }
                        else
                        {
                            // Only a successful Processed answer pays the order; any other answer
                            // with data goes straight to the check below.
                            if (state.IsSuccess && state.Data.Status == QrState.Processed)
                            {
                                try
                                {
                                    // For a delivery order that already has payments, each
                                    // existing payment is deleted first. A lock on one payment
                                    // shows a warning and moves on to the next.
                                    var deliveryOrder = order as IDeliveryOrder;
                                    if (deliveryOrder != null && order.Payments.Count > 0)
                                    {
                                        foreach (var payment in deliveryOrder.Payments)
                                        {
                                            try
                                            {
                                                PluginContext.Log.Info("DeletePaymentItem " + payment.Type.Name);
                                                PluginContext.Operations.DeletePaymentItem(payment, PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id), PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"));
                                            }
                                            catch (EntityAlreadyInUseException ex)
                                            {
                                                PluginContext.Log.Warn($"orderId {deliveryOrder.Id} {ex.Message}");
                                                PluginContext.Operations.AddWarningMessage("Заказ заблокирован, для добавления оплаты необходимо выйти из режима заказа", paymentProcessor.PaymentSystemName);
                                            }
                                            catch (Exception e)
                                            {
                                                PluginContext.Log.Error(e.ToString());
                                            }
                                        }
                                    }

                                    // Adds the Kaspi payment for the stored sum, or resizes an
                                    // existing one, with min and max pinned to that same sum.
                                    SetType(PaymentType, data.orderId, data.sum, data.sum, data.sum, PluginContext.Operations);
                                    // PAID is saved before PayOrder, so an exception from PayOrder
                                    // is what decides the final status.
                                    data.status = OrderStatusEnum.PAID;
                                    data.SbpStatus = SbpStatus.Processed;
                                    data.state = state;
                                    Storage.Save();
                                    // Keeps the QR with the order so ReturnPastOrder can still
                                    // refund it after the shift closes and its local record is
                                    // gone.
                                    SaveExternalData(data.orderId, data.response);

                                    PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(data.orderId), true, PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"));
                                    PluginContext.Operations.AddNotificationMessage($"Заказ {order.Number} оплачен", paymentProcessor.PaymentSystemName);
                                }
                                catch (PaymentActionFailedException ex)
                                {
                                    // A rejected payment action cancels the record, so it is not
                                    // polled again.
                                    data.status = OrderStatusEnum.CANCELED;
                                    data.SbpStatus = SbpStatus.Error;
                                    Storage.Save();
                                    PluginContext.Log.Error(ex.Message);
                                }
                                catch (EntityAlreadyInUseException ex)
                                {
                                    // A locked order goes back to NEW and Wait, so the next pass
                                    // selects it and retries; SetType then resizes the Kaspi
                                    // payment already added instead of adding a second one.
                                    data.status = OrderStatusEnum.NEW;
                                    data.SbpStatus = SbpStatus.Wait;
                                    Storage.Save();
                                    PluginContext.Log.Warn(ex.Message);
                                    PluginContext.Operations.AddWarningMessage("Заказ заблокирован, для добавления оплаты необходимо выйти из режима заказа", paymentProcessor.PaymentSystemName);
                                }
                                catch (Exception e)
                                {
                                    data.status = OrderStatusEnum.CANCELED;
                                    data.SbpStatus = SbpStatus.Error;
                                    Storage.Save();
                                    PluginContext.Log.Error(e.ToString());
                                }
                            }

                            if (order == null || order.Status == OrderStatus.Closed || state.Data.Status == QrState.Error || order.Status == OrderStatus.Deleted)
                            {
                                PluginContext.Log.Info($"orderId {order?.Id} in status {order?.Status}. {data.orderId} update local status {OrderStatusEnum.CANCELED}");
                                data.status = OrderStatusEnum.CANCELED;
                                data.SbpStatus = SbpStatus.Error;
                                data.state = state;
                                Storage.Save();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Other failures are only logged; records handled earlier in this pass keep what
                // was saved for them.
                PluginContext.Log.Error(e.ToString());
            }
            finally
            {
                // Runs even on early return or exception, undoing the one-hour postponement set at
                // the start; a timer disposed with the plug-in meanwhile stays stopped.
                try { timer.Change(Properties.Settings.Default.interval, Properties.Settings.Default.interval); }
                catch (ObjectDisposedException) { }
            }
        }

        #region UIMethods

        /// <summary>
        /// Runs when a cash cheque prints: if the order has a Kaspi record but no payment of the
        /// Kaspi type, the record is cancelled so the timer stops polling it. It returns null, so
        /// it adds nothing to the cheque.
        /// </summary>
        public CashCheque CashCheque(Guid orderId)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(orderId);
                var data = Storage.GetData(orderId);
                if (data != null && order.Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id) == null)
                {
                    PluginContext.Log.Info($"OrderId {orderId} Kaspi payment canceled by CashCheque");
                    data.status = OrderStatusEnum.CANCELED;
                    data.SbpStatus = SbpStatus.Error;
                    Storage.Save();
                }

                KaspiQrPlugin.Helper.Hide();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Runs when a bill cheque prints and from SmartGetSbpPaymentUrl. It requests a new QR for
        /// the amount still due, records it, shows it and can print it; a paid record or a zero
        /// amount returns null with no new QR.
        /// </summary>
        public BillCheque BillCheque(Guid orderId)
        {
            try
            {
                PluginContext.Log.Info("BillCheque " + orderId);
                var data = Storage.GetData(orderId);
                if (data != null)
                {
                    // A paid order keeps its record and gets no new QR.
                    if (data.status == OrderStatusEnum.PAID)
                    {
                        return null;
                    }
                    // An earlier unpaid QR for the order is cancelled before a new one is
                    // requested, so the timer stops polling it.
                    PluginContext.Log.Info($"orderId {orderId} update status {OrderStatusEnum.CANCELED}");
                    data.status = OrderStatusEnum.CANCELED;
                    data.SbpStatus = SbpStatus.Error;
                    Storage.Save();
                }

                IOrder order = PluginContext.Operations.GetOrderById(orderId);
                decimal amount = GetSum(order);

                // Delivery orders use their full ResultSum instead of what GetSum leaves after
                // other payments.
                if (order is IDeliveryOrder)
                    amount = (order as IDeliveryOrder).ResultSum;

                if (amount == decimal.Zero)
                {
                    return null;
                }

                // A failed request, or one without data, marks the earlier record, if there is
                // one, with QRCodeGenerationError and prints nothing.
                QrResponse qr = SBP.GetQr(amount);
                if (qr?.Data == null)
                {
                    PluginContext.Log.Error("SBP QRCodeGenerationError");
                    if (data != null)
                    {
                        data.SbpStatus = SbpStatus.QRCodeGenerationError;
                        Storage.Save();
                    }
                    return null;
                }

                if (qr != null)
                {
                    // Builds the print block: an element named by before_qr_size holding centred
                    // before_qr_text, the QR token as a qrcode element sized by qrsize, then the
                    // after_qr pair in the same shape.
                    XElement doc = new XElement("doc");
                    XElement before_qr = new XElement(Properties.Settings.Default.before_qr_size);
                    before_qr.Add(new XElement("center", Properties.Settings.Default.before_qr_text));
                    XElement after_qr = new XElement(Properties.Settings.Default.after_qr_size);
                    after_qr.Add(new XElement("center", Properties.Settings.Default.after_qr_text));
                    doc.Add(before_qr);
                    {
                        XElement qrcode = new XElement("qrcode", qr.Data.QrToken);
                        qrcode.SetAttributeValue("size", Properties.Settings.Default.qrsize);
                        doc.Add(qrcode);
                    }
                    doc.Add(after_qr);

                    KaspiQrPlugin.Helper.Show(qr.Data.QrToken, amount, qr.Data.PaymentMethods);
                    // The stored sum is the amount the QR was created for, which is what the
                    // guest pays and what the Kaspi payment is set to.
                    Storage.AddData(new SbpData { orderId = orderId, response = qr, sum = amount });
                    Storage.Save();

                    if (Properties.Settings.Default.print_on_receipt_printer)
                    {
                        // Printed as a separate document on the report printer when enabled,
                        // independent of the precheque setting.
                        PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), doc);
                    }

                    if (Properties.Settings.Default.print_on_precheque)
                    {
                        PluginContext.Log.Info($"Printing on precheque{qr.Data.QrToken}");
                        // Otherwise the QR block is appended after the footer of the bill cheque
                        // being printed.
                        return new BillCheque { AfterFooter = doc };
                    }
                    else
                        return null;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Walks the payments in order and returns the first Kaspi payment's own sum when one
        /// exists; otherwise it returns ResultSum minus every other payment. With ResultSum 1000
        /// and cash 300 it gives 700; with cash 300 and then Kaspi 500 it gives 500.
        /// </summary>
        private decimal GetSum(IOrder order)
        {
            var sum = order.ResultSum;
            foreach (var pay in order.Payments)
            {
                if (pay.Type.Id == PaymentType.Id)
                {
                    return pay.Sum;
                }
                sum -= pay.Sum;
            }
            return sum;
        }

        /// <summary>
        /// Refund of a past shift's order: the Kaspi data kept with the order in the front stands
        /// in for the local record that the shift close purged.
        /// </summary>
        public static void ReturnPastOrder(Guid pastOrderId, decimal sum)
        {
            var order = PluginContext.Operations.GetOrderById(pastOrderId);
            var externalData = PluginContext.Operations.TryGetOrderExternalDataByKey(order, KaspiQrPaymentProcessor.paymentSystemKey);
            // With no external data the root is null, and it is passed on as null.
            var root = externalData == null ? null : JsonConvert.DeserializeObject<SbpExternalDataRoot>(externalData);
            KaspiQrPaymentProcessor.ReturnPaymentsFromClosedSessions(sum, pastOrderId, root);
        }

        /// <summary>
        /// Keeps the confirmed payment's QR with the order in the front, for ReturnPastOrder.
        /// </summary>
        internal static void SaveExternalData(Guid orderId, QrResponse qr)
        {
            var root = new SbpExternalDataRoot { Data = new SbpExternalData { Qr = qr } };
            // Serialised as JSON under the processor's paymentSystemKey, the same key
            // ReturnPastOrder reads back.
            PluginContext.Operations.AddOrderExternalData(KaspiQrPaymentProcessor.paymentSystemKey, JsonConvert.SerializeObject(root), false,
                PluginContext.Operations.GetOrderById(orderId), PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"));
        }

        /// <summary>
        /// Sets the order's payment of the given type to sum in one edit session. An existing
        /// payment is deleted when sum is 0 and resized otherwise. With no such payment, one is
        /// added only for a non-zero sum, so sum 0 with no payment changes nothing.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            // Edits take effect only at SubmitChanges; the order is read through PluginContext,
            // while the session and submit use the operations passed in.
            var edit = operations.CreateEditSession();

            var pay = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);

            if (pay != null)
            {
                if (sum == 0)
                {
                    PluginContext.Log.InfoFormat("Delete type {0}", pay.Type.Name);
                    edit.DeletePaymentItem(pay, order);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Change type {0}", pay.Type.Name);
                    edit.ChangePaymentItemSum(sum, min, max, pay, order);
                }
                operations.SubmitChanges(edit, operations.AuthenticateByPin("PIN_PLACEHOLDER"));
                return;
            }

            if (sum != 0)
            {
                PluginContext.Log.InfoFormat("add type {0}", type.Name);
                edit.AddPaymentItem(sum, null, type, order, null);
                operations.SubmitChanges(edit, operations.AuthenticateByPin("PIN_PLACEHOLDER"));
            }
        }

        private static void InitializeUiDispatcher()
        {
            // An Application that already exists is reused; no thread starts and ownsUiDispatcher
            // stays false.
            if (Application.Current != null) return;

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                // The new Application runs on its own STA thread, as WPF requires, and
                // OnExplicitShutdown keeps it alive when its windows close.
                var thread = new Thread(() =>
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    ownsUiDispatcher = true;
                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        // Fires once Run has started the dispatcher; the handler then detaches
                        // itself.
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();

                // Blocks until Startup fires, so Application.Current is set when the constructor
                // continues; the event is disposed only after this wait returns.
                uiThreadStartedSignal.WaitOne();
            }
        }

        /// <summary>
        /// Shuts down the Application only when this plugin started it; one the host created is
        /// left running.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            // Shutdown is queued on the Application's own dispatcher, so Dispose does not wait for
            // it; Run then returns and the UI thread ends.
            if (ownsUiDispatcher)
                Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        }

        #endregion

        private void CheckPing()
        {
            try
            {
                // A null result, an unsuccessful result and any exception all lead to the warning
                // below; none of them is rethrown.
                var result = SBP.Ping();
                if (result != null && result.IsSuccess)
                    return;
            }
            catch { }
            PluginContext.Operations.AddWarningMessage("Не удалось получить ответ от сервера KaspiQr", paymentProcessor.PaymentSystemName);
        }
    }
}
