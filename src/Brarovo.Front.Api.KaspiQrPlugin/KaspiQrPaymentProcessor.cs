/*
 * Takes payments by showing a QR code and polling a remote service until the payment is processed,
 * and refunds them through a separate return QR that the customer scans. Pay requests a new QR or
 * reuses a stored one, prints and displays it, then polls its state under a wait window whose
 * closing sets the static Cancel flag. Progress for each order lives in an SbpData record fetched
 * with Storage.GetData and persisted with Storage.Save, and the silent-payment hooks read those
 * same records. BasicReturn and ReturnPaymentsFromClosedSessions share ValidateOrCreateReturnQr,
 * PrintQr and CompleteReturn. They keep refund progress in SbpReturnStatus and requestsCount on
 * the record, so a repeated call can resume the refund or skip it.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.KaspiQrPlugin.Helpers;
using Brarovo.Front.Api.KaspiQrPlugin.Logger;
using Brarovo.Front.Api.KaspiSbpPlugin;
using Brarovo.Front.Api.KaspiSbpPlugin.Properties;
using static Brarovo.Front.Api.KaspiSbpPlugin.KaspiSbpPlugin;
using Brarovo.Front.Api.UI;
using System.Xml.Linq;
using System.Windows;
using System.Linq;
using Document = Brarovo.Front.Api.Data.Print.Document;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.KaspiQrPlugin
{
    /// <summary>
    /// Derives from MarshalByRefObject, so a caller in another application domain reaches it
    /// through a proxy; the lifetime override below keeps that proxy connected.
    /// </summary>
    internal class KaspiQrPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Key and name hold the same text; CompleteReturn also uses the name as the source of its
        /// success notification.
        /// </summary>
        public const string paymentSystemKey = "KaspiSbp";
        public const string paymentSystemName = "KaspiSbp";

        /// <summary>
        /// One logger is shared by the instance methods and the static return helpers.
        /// </summary>
        static readonly PluginLogger _logger = new PluginLogger(nameof(KaspiQrPaymentProcessor));

        #region IPaymentProcessor

        public override object InitializeLifetimeService()
        {
            // A null lease means the remoting infrastructure never expires this object, so the
            // host's proxy stays usable for as long as the host holds it.
            return null;
        }

        public string PaymentSystemKey
        {
            get { return paymentSystemKey; }
        }

        public string PaymentSystemName
        {
            get { return paymentSystemName; }
        }

        /// <summary>
        /// Returns true only when a stored record exists and its fastfood flag is false. A null
        /// orderId is looked up as Guid.Empty.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            var data = Storage.GetData(orderId.GetValueOrDefault());
            _logger.InfoOrder("CanPaySilently stored data: " + (data == null ? "null" : JsonConvert.SerializeObject(data)), orderId, nameof(CanPaySilently));
            // The lifted comparison is false when data is null, because null == false evaluates to
            // false, so a missing record never allows a silent payment.
            var result = data?.fastfood == false;
            if (result)
            {
                _logger.InfoOrder("CanPaySilently return True", orderId, nameof(CanPaySilently));
            }
            return result;
        }

        /// <summary>
        /// Only records with fastfood false are checked here: a PAID record passes and any other
        /// status throws, which stops the payment. A missing record or a fastfood record passes
        /// through to Pay.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var data = Storage.GetData(orderId);
            if (data?.fastfood == false)
            {
                if (data.status == OrderStatusEnum.PAID)
                    return;
                throw new PaymentActionFailedException("Заказ не оплачен");
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Only logs; unlike the silent variant below, it does not start a refund.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder($"EmergencyCancelPayment on sum {sum}", orderId, nameof(EmergencyCancelPayment));
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"EmergencyCancelPaymentSilently on sum {sum}", orderId, nameof(EmergencyCancelPaymentSilently));
            // Passes a null view manager; BasicReturn does not use one and still opens its own
            // wait window.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// For a paid non-fastfood record, the new payment item is set to the stored sum. For
        /// example, an item added for 0 against a record with sum 1500 becomes 1500, using
        /// credentials from CredentialsHelper.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var data = Storage.GetData(order.Id);
            if (data?.fastfood == false && data.status == OrderStatusEnum.PAID)
            {
                operationService.ChangePaymentItemSum(data.sum, data.sum, data.sum, paymentItem, order, CredentialsHelper.GetCredentials());
            }
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Static, so it is shared by every instance and every Pay call. Pay resets it before
        /// polling, and the wait window's Closing handler sets it, which ends the polling loop
        /// after the current sleep.
        /// </summary>
        public static bool Cancel { get; set; }

        /// <summary>
        /// Make payment.
        /// </summary>
        /// <param name="sum">Payment sum.</param>
        /// <param name="order">Order for payment.</param>
        /// <param name="paymentItem">Payment made using this plugin.</param>
        /// <param name="transactionId">Transaction id.</param>
        /// <param name="pointOfSale">Point of sale.</param>
        /// <param name="cashier">Cashier.</param>
        /// <param name="operationService">Operation service.</param>
        /// <param name="printer">Receipt printer.</param>
        /// <param name="viewManager">View manager.</param>
        /// <param name="context">Used for getting payment setup</param>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder($"Pay on sum {sum}", order, nameof(Pay));
            // Declared outside the try block so the generic catch can close the window if an
            // exception escapes after the window opens.
            var wait_window = default(WaitWindow);
            try
            {
                // Without a device token no request is made. The exception goes through the first
                // catch, which marks the stored record as Error and rethrows.
                if (string.IsNullOrWhiteSpace(Settings.Default.device_token))
                {
                    _logger.InfoOrder("DeviceToken is not set", order, nameof(Pay));
                    throw new PaymentActionFailedException("Добавьте торговую точку KaspiQr");
                }
                var response = default(QrResponse);
                var found_data = Storage.GetData(order.Id);
                if (found_data != null)
                {
                    // A non-fastfood record that is already PAID ends Pay at once. Otherwise its
                    // stored QR response is reused and polled again rather than requesting a new
                    // one.
                    if (found_data.fastfood == false)
                    {
                        if (found_data.status == OrderStatusEnum.PAID)
                            return;
                        response = found_data.response;
                    }
                    else
                    {
                        // fastfood
                        if (found_data.status == OrderStatusEnum.CANCELED)
                        {
                            found_data = null;
                        }
                        else if (found_data.status == OrderStatusEnum.NEW || found_data.status == OrderStatusEnum.PAID)
                        {
                            if (found_data.sum == sum)
                                response = found_data.response;
                            else
                            {
                                // Sum mismatch, for example a record for 1000 while Pay is called
                                // with 1200: the old record is saved as CANCELED with status
                                // Error, and a new QR is requested for 1200.
                                _logger.InfoOrder($"Update local status {OrderStatusEnum.CANCELED}. {found_data.sum} != {sum}", order, nameof(Pay));
                                found_data.status = OrderStatusEnum.CANCELED;
                                found_data.SbpStatus = SbpStatus.Error;
                                Storage.Save();
                                response = null;
                                found_data = null;
                            }
                        }
                    }
                }
                if (response == null)
                {
                    // Reached with no reusable response, so a QR is requested from the service for
                    // the full sum.
                    response = SBP.GetQr(sum);
                }
                if (response == null || !response.IsSuccess)
                {
                    _logger.ErrorOrder(nameof(SbpStatus.QRCodeGenerationError), order, nameof(Pay));
                    // The error status goes onto the stored record if one exists. The first catch
                    // then looks the record up again and sets SbpStatus to Error.
                    if (found_data == null)
                        found_data = Storage.GetData(order.Id);
                    if (found_data != null)
                        found_data.SbpStatus = SbpStatus.QRCodeGenerationError;
                    throw new PaymentActionFailedException("Ошибка при создании QR. " + response.GetErrorDescription());
                }

                // The slip is XML: the before text, a qrcode element carrying the token and a size
                // attribute, then the after text. Because the wrapper element names come from the
                // *_qr_size settings, those settings must be valid XML names or the XElement
                // constructor throws.
                var doc = new XElement("doc");
                var before_qr_element = new XElement(Settings.Default.before_qr_size);
                before_qr_element.Add(new XElement("center", Settings.Default.before_qr_text));
                var after_qr_element = new XElement(Settings.Default.after_qr_size);
                after_qr_element.Add(new XElement("center", Settings.Default.after_qr_text));

                doc.Add(before_qr_element);
                var qrEl = new XElement("qrcode", response.Data.QrToken);
                qrEl.SetAttributeValue("size", Settings.Default.qrsize);
                doc.Add(qrEl);
                doc.Add(after_qr_element);
                // Printing depends only on the setting; the QR is still shown and polled when it
                // is off.
                if (Settings.Default.print_on_receipt_printer)
                {
                    printer.Print(new ReceiptSlip { Doc = doc });
                }

                // Every QR that passes the check gets a new record with fastfood true, even a
                // reused one from a non-fastfood record. The record is saved before polling, so a
                // later Pay for the same sum can find this QR.
                found_data = new SbpData { orderId = order.Id, response = response, sum = sum, fastfood = true };
                Storage.AddData(found_data);
                Storage.Save();


                // Resetting here matters because Cancel is static: a window closed during an
                // earlier payment would otherwise end this loop after its first poll.
                Cancel = false;
                // Delivery orders skip the customer display but are still polled for payment
                // state.
                if (order is IDeliveryOrder)
                {
                    _logger.InfoOrder("Don't show QR for delivery order", order, nameof(Pay));
                }
                else
                {
                    Helper.Show(response.Data.QrToken, sum, response.Data.PaymentMethods);
                }
                // The WPF window is created and closed through the application's dispatcher, while
                // the polling loop below blocks the calling thread with Thread.Sleep.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    wait_window?.Close();
                    wait_window = new WaitWindow("Пожалуйста, подождите");
                    wait_window.Closing += (o, e) => { Cancel = true; };
                    wait_window.Show();
                });

                var state = default(StateResponse);

                // Both limits are numbers of polls: a timeout divided by the polling interval. For
                // example, a 180-second scan timeout with a 5-second interval allows 36 polls
                // while the QR is unscanned.
                var maxCreatedRequestsCount = response.Data.QrPaymentBehaviorOptions.QrCodeScanWaitTimeout / response.Data.QrPaymentBehaviorOptions.StatusPollingInterval;
                var maxWaitRequestsCount = response.Data.QrPaymentBehaviorOptions.PaymentConfirmationTimeout / response.Data.QrPaymentBehaviorOptions.StatusPollingInterval;
                var current_requests_count = 0;
                // Starting at QrTokenCreated means the first status seen counts from poll one and
                // does not trigger a reset.
                var previous_status = QrState.QrTokenCreated;
                _logger.InfoOrder($"maxCreatedRequestsCount: {maxCreatedRequestsCount}, maxWaitRequestsCount: {maxWaitRequestsCount}, wait for each request is {response.Data.QrPaymentBehaviorOptions.StatusPollingInterval} seconds", order, nameof(Pay));

                do
                {
                    state = SBP.GetState(new StateRequest { QrPaymentId = response.Data.QrPaymentId });
                    if (state?.Data != null)
                    {
                        // Processed ends the wait as a success. An Error that is not a server
                        // error ends it as a final failure. Server errors and null responses keep
                        // the loop polling.
                        if (state.Data.Status == QrState.Processed || (state.Data.Status == QrState.Error && !state.IsServerError))
                            break;
                        // A status change restarts the counter, so each phase gets its own budget:
                        // first the scan budget, then, once the status becomes Wait, the
                        // confirmation budget.
                        if (previous_status != state.Data.Status)
                        {
                            previous_status = state.Data.Status;
                            current_requests_count = 0;
                        }
                        // The counter has to exceed the limit. With a limit of 36 and an unchanged
                        // status, the loop stops on the 38th poll, when the counter has reached
                        // 37.
                        if ((state.Data.Status == QrState.QrTokenCreated && current_requests_count > maxCreatedRequestsCount) || (state.Data.Status == QrState.Wait && current_requests_count > maxWaitRequestsCount))
                            break;
                    }
                    // The counter also advances when a poll returns no data, so empty responses
                    // use up the current phase's budget.
                    current_requests_count++;
                    // The interval is in seconds, so it is multiplied by 1000 to get
                    // Thread.Sleep's milliseconds.
                    Thread.Sleep(response.Data.QrPaymentBehaviorOptions.StatusPollingInterval * 1000);
                } while (Cancel == false);
                // When the user closed the window it is already closing, so it is closed here only
                // when the loop ended by itself.
                if (!Cancel)
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wait_window?.Close();
                    });
                if (state?.Data?.Status == QrState.Processed)
                {
                    // On success the record is marked PAID and Processed and keeps the final
                    // state. It is saved before SaveExternalData receives the order id and the QR
                    // response.
                    found_data.status = OrderStatusEnum.PAID;
                    found_data.SbpStatus = SbpStatus.Processed;
                    found_data.state = state;
                    Storage.Save();
                    SaveExternalData(order.Id, response);
                    return;
                }
                // Every other ending lands here (window closed, phase timeout, or final error),
                // and the record is saved as CANCELED with status Error.
                _logger.InfoOrder($"Update local status {OrderStatusEnum.CANCELED}. Operation canceled", order, nameof(Pay));
                found_data.status = OrderStatusEnum.CANCELED;
                found_data.SbpStatus = SbpStatus.Error;
                found_data.state = state;
                Storage.Save();
                throw new PaymentActionFailedException("Операция отменена. " + state?.GetErrorDescription());
            }
            catch (PaymentActionFailedException ex)
            {
                // The try block's found_data is out of scope here, so the record is looked up
                // again. The exception is rethrown unchanged.
                var found_data = Storage.GetData(order.Id);
                _logger.ErrorOrder($"Payment action failed. Set error status: {found_data != null}", order, ex, nameof(Pay));
                if (found_data != null)
                    found_data.SbpStatus = SbpStatus.Error;
                throw;
            }
            catch (Exception ex)
            {
                // Unexpected exceptions may leave the wait window open, so it is closed here. The
                // exception is then wrapped, so callers see only PaymentActionFailedException from
                // Pay.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    wait_window?.Close();
                });
                _logger.ErrorOrder("Error on paying order", order, ex, nameof(Pay));
                var found_data = Storage.GetData(order.Id);
                if (found_data != null)
                    found_data.SbpStatus = SbpStatus.Error;
                throw new PaymentActionFailedException(ex.Message);
            }
            finally
            {
                // Hides the customer display on every exit from Pay, including the early return
                // for an already paid order.
                Helper.Hide();
            }
        }

        /// <summary>
        /// Make silent payment (paid with one click).
        /// </summary>
        /// <param name="sum">Payment sum.</param>
        /// <param name="order">Order for payment.</param>
        /// <param name="paymentItem">Payment made using this plugin.</param>
        /// <param name="transactionId">Transaction id.</param>
        /// <param name="pointOfSale">Point of sale.</param>
        /// <param name="context">Used for getting payment setup</param>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"PaySilently on sum {sum}", order, nameof(PaySilently));
            var data = Storage.GetData(order.Id);
            // An already paid record of either kind ends the call. Otherwise Pay runs with the
            // plugin's operation service and no view manager, so it still prints, displays and
            // polls as usual.
            if (data?.status == OrderStatusEnum.PAID)
            {
                _logger.InfoOrder($"PaySilently: order is already paid", order, nameof(PaySilently));
                return;
            }

            _logger.InfoOrder("PaySilently stored data: " + JsonConvert.SerializeObject(data), order, nameof(PaySilently));
            Pay(sum, order, paymentItem, transactionId, pointOfSale, cashier, PluginContext.Operations, printer, null, context);
        }

        /// <summary>
        /// Refunds through a return QR that the customer scans. With checkStatus true it reuses a
        /// valid stored return QR, prints nothing, opens no window and polls once. It returns
        /// quietly unless the customer has been identified, in which case the refund is completed.
        /// </summary>
        public static void BasicReturn(decimal sum, Guid? orderId, IReceiptPrinter printer = null, bool checkStatus = false)
        {
            var wait_window = default(WaitWindow);
            try
            {
                _logger.InfoOrder($"BasicReturn on sum {sum}", orderId, nameof(BasicReturn));

                if (Settings.Default.Lite_Access_Enable)
                {
                    _logger.ErrorOrder($"Return is forbidden, because Lite_Access_Enable: {Settings.Default.Lite_Access_Enable}", orderId, nameof(BasicReturn));
                    // A cancellation exception passes through its own catch unchanged, so this
                    // refusal does not set an error status.
                    throw new PaymentActionCancelledException("Возврат запрещен");
                }

                var data = Storage.GetData(orderId.Value);

                // A completed refund is never repeated, so calling this again after success
                // returns without contacting the service.
                if (data?.SbpReturnStatus == SbpReturnStatus.Completed)
                {
                    return;
                }

                // A false checkStatus always makes this request a fresh return QR; see
                // ValidateOrCreateReturnQr.
                var returnQr = ValidateOrCreateReturnQr(orderId, checkStatus, data);

                // The request counter restarts with every new return QR, so the scan timeout is
                // measured from this QR; a reused one keeps counting.
                if (data != null)
                {
                    if (data.returnResponse != returnQr)
                        data.requestsCount = 0;
                    data.returnResponse = returnQr;
                    data.SbpReturnStatus = SbpReturnStatus.QrTokenCreated;
                }

                // The record already holds this response when the check fails. The generic catch
                // below then marks it Error and wraps the message.
                if (returnQr == null || returnQr.IsServerError || !returnQr.IsSuccess)
                    throw new Exception(returnQr?.GetErrorDescription());

                // In status-check mode the QR was already printed by an earlier call, so it is not
                // printed again.
                if (!checkStatus && Settings.Default.print_on_receipt_printer)
                {
                    PrintQr(printer, returnQr);
                }

                // Saved before the blocking poll, so the new return QR and the reset counter are
                // on disk while the customer scans.
                Storage.Save();

                // A local flag rather than the static Cancel, so closing this window cannot affect
                // a payment's polling.
                var cancel = false;

                Helper.Show(returnQr.Data.QrToken, sum);

                if (!checkStatus)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wait_window?.Close();
                        wait_window = new WaitWindow("Пожалуйста, подождите");
                        wait_window.Closing += (o, e) => { cancel = true; };
                        wait_window.Show();
                    });
                }

                var state = default(StateReturnResponse);

                // The same poll budget as in Pay. For example, a 60-second scan timeout with a
                // 5-second interval allows 12 polls.
                var maxCreatedRequestsCount = returnQr.Data.QrReturnBehaviorOptions.QrCodeScanWaitTimeout / returnQr.Data.QrReturnBehaviorOptions.QrCodeScanEventPollingInterval;

                _logger.InfoOrder($"maxCreatedRequestsCount: {maxCreatedRequestsCount}, wait for each request is {returnQr.Data.QrReturnBehaviorOptions.QrCodeScanEventPollingInterval} seconds", orderId, nameof(BasicReturn));

                do
                {
                    state = SBP.GetReturnState(new StateReturnRequest { QrReturnId = returnQr.Data.QrReturnId });
                    // Each state is kept on the record, and ValidateOrCreateReturnQr later reads
                    // it to decide whether the stored return QR can be reused.
                    data.returnState = state;
                    if (state == null || state.IsServerError || !state.IsSuccess)
                        throw new Exception(state?.GetErrorDescription());
                    if (state.Data.Status == QrReturnState.CustomerIdentityObtained)
                    {
                        data.SbpReturnStatus = SbpReturnStatus.CustomerIdentityObtained;
                        break;
                    }
                    // requestsCount lives on the record, so in status-check mode the budget spans
                    // calls. With a limit of 12 and a reused QR, the 14th check that still finds
                    // QrTokenCreated marks the return as Error.
                    if ((state.Data.Status == QrReturnState.QrTokenCreated && data.requestsCount > maxCreatedRequestsCount) || (state.Data.Status == QrReturnState.Error && !state.IsServerError))
                    {
                        data.SbpReturnStatus = SbpReturnStatus.Error;
                        break;
                    }
                    data.requestsCount++;
                    // Status-check mode counts one poll and leaves without sleeping.
                    if (checkStatus)
                        break;
                    Thread.Sleep(returnQr.Data.QrReturnBehaviorOptions.QrCodeScanEventPollingInterval * 1000);
                } while (cancel == false);

                if (!cancel)
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wait_window?.Close();
                    });

                // A status check that has not reached identification returns without throwing; its
                // progress is saved in the finally block.
                if (state.Data.Status != QrReturnState.CustomerIdentityObtained && checkStatus)
                    return;

                if (state.Data.Status == QrReturnState.CustomerIdentityObtained)
                {
                    // Only an identified customer leads to the actual refund request.
                    CompleteReturn(sum, orderId, data, returnQr);

                    return;
                }

                // Reached after a timeout, a final error or a closed window in the interactive
                // mode.
                data.SbpReturnStatus = SbpReturnStatus.Error;
                throw new PaymentActionFailedException("Операция отменена. " + state.GetErrorDescription());
            }
            catch (PaymentActionCancelledException)
            {
                throw;
            }
            catch (PaymentActionFailedException ex)
            {
                // The record is looked up again because the try block's variable is out of scope;
                // it is marked Error and the exception is rethrown.
                var found_data = Storage.GetData(orderId.Value);
                if (found_data != null)
                    found_data.SbpReturnStatus = SbpReturnStatus.Error;

                _logger.ErrorOrder($"Return failed. Set error status: {found_data != null}", orderId, ex, nameof(BasicReturn));
                throw;
            }
            catch (Exception ex)
            {
                // Wraps every other exception, including failed polls and a failed QR request,
                // after closing any open window.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    wait_window?.Close();
                });
                var data = Storage.GetData(orderId.Value);
                if (data != null)
                    data.SbpReturnStatus = SbpReturnStatus.Error;

                _logger.ErrorOrder("Error on processing return", orderId, ex, nameof(BasicReturn));
                throw new PaymentActionFailedException(ex.Message);
            }
            finally
            {
                // Saving on every exit persists the status, returnState and requestsCount changes
                // even when the method throws.
                Storage.Save();
                Helper.Hide();
            }
        }

        private static CancelResponse ValidateOrCreateReturnQr(Guid? orderId, bool? checkStatus, SbpData data, bool isFromCloseSession = false)
        {
            // A stored return QR counts as valid when its response succeeded and no failed state
            // was recorded for it. For example, a successful QR whose last state failed is
            // replaced.
            var valid = data?.returnResponse != null && data.returnResponse.IsSuccess && (data.returnState == null || data.returnState.IsSuccess);

            // With a checkStatus value, reuse also requires it to be true: true reuses a valid QR,
            // false always requests a new one. Null, from the closed-session path, decides by
            // validity alone.
            if (checkStatus.HasValue)
                valid = valid && checkStatus.Value;

            if (!valid)
                return SBP.GetReturnQr(orderId.Value, isFromCloseSession);
            else
                return data.returnResponse;
        }

        /// <summary>
        /// Builds the same slip layout as Pay but with the return texts.
        /// </summary>
        private static void PrintQr(IReceiptPrinter printer, CancelResponse returnQr)
        {
            var doc = new XElement("doc");
            var before_qr_return_element = new XElement(Settings.Default.before_qr_size);
            before_qr_return_element.Add(new XElement("center", Settings.Default.before_return_qr_text));
            var after_qr_return_element = new XElement(Settings.Default.after_qr_size);
            after_qr_return_element.Add(new XElement("center", Settings.Default.after_return_qr_text));

            doc.Add(before_qr_return_element);

            var qrEl = new XElement("qrcode", returnQr.Data.QrToken);
            qrEl.SetAttributeValue("size", Settings.Default.qrsize);
            doc.Add(qrEl);

            doc.Add(after_qr_return_element);


            // Without a printer argument it falls back to the operation service's receipt printer.
            // If none is available, printing is skipped with only a warning, and the return
            // continues.
            if (printer == null)
            {
                var printer_queue = PluginContext.Operations.TryGetReceiptChequePrinter(false);
                if (printer_queue == null)
                {
                    _logger.Warn("Receipt printer is null", null, nameof(PrintQr));
                    return;
                }
                PluginContext.Operations.Print(printer_queue, doc, false);
            }
            else
            {
                printer.Print(new ReceiptSlip { Doc = doc });
            }
        }

        /// <summary>
        /// Refunds an order whose session is closed, without a wait window or cancellation.
        /// Printing depends only on the setting, and the return QR is always shown.
        /// </summary>
        public static void ReturnPaymentsFromClosedSessions(decimal sum, Guid? orderId, SbpExternalDataRoot externalDataRoot, IReceiptPrinter printer = null)
        {
            try
            {
                _logger.InfoOrder($"ReturnPaymentsFromClosedSessions on sum {sum}", orderId, nameof(ReturnPaymentsFromClosedSessions));

                if (Settings.Default.Lite_Access_Enable)
                {
                    _logger.ErrorOrder($"Return is forbidden, because Lite_Access_Enable: {Settings.Default.Lite_Access_Enable}", orderId, nameof(ReturnPaymentsFromClosedSessions));
                    throw new PaymentActionCancelledException("Возврат запрещен");
                }

                var data = Storage.GetData(orderId.Value);

                if (data == null)
                {
                    // With no stored record, a PAID record is built from the external data's QR
                    // response. This gives CompleteReturn the original payment id through
                    // data.response, so externalDataRoot must be non-null in this case.
                    data = new SbpData { orderId = orderId.Value, sum = sum, status = OrderStatusEnum.PAID, response = externalDataRoot.Data.Qr };
                    Storage.AddData(data);
                }

                if (data.SbpReturnStatus == SbpReturnStatus.Completed)
                {
                    return;
                }

                // A null checkStatus lets a valid stored return QR be reused; the closed-session
                // flag is passed on to SBP.GetReturnQr.
                var returnQr = ValidateOrCreateReturnQr(orderId, null, data, true);

                if (returnQr == null || returnQr.IsServerError || !returnQr.IsSuccess)
                    throw new Exception(returnQr?.GetErrorDescription());

                data.returnResponse = returnQr;
                data.SbpReturnStatus = SbpReturnStatus.QrTokenCreated;
                // Unlike BasicReturn, the counter is reset even for a reused QR, so each call gets
                // the full scan budget.
                data.requestsCount = 0;
                Storage.Save();

                if (Settings.Default.print_on_receipt_printer)
                {
                    PrintQr(printer, returnQr);
                }

                Helper.Show(returnQr.Data.QrToken, sum);

                // PollReturnState polls without a wait window and with no way to cancel, until the
                // customer is identified, a final error occurs, or the scan timeout is reached.
                var state = PollReturnState(data, returnQr);

                // Without identification the method returns without throwing; PollReturnState has
                // already set the Error status, which the finally block saves.
                if (state.Data.Status != QrReturnState.CustomerIdentityObtained)
                    return;

                if (state.Data.Status == QrReturnState.CustomerIdentityObtained)
                {
                    CompleteReturn(sum, orderId, data, returnQr);

                    return;
                }

                data.SbpReturnStatus = SbpReturnStatus.Error;
                throw new PaymentActionFailedException("Операция отменена. " + state.GetErrorDescription());
            }
            catch (PaymentActionCancelledException)
            {
                throw;
            }
            catch (PaymentActionFailedException ex)
            {
                var found_data = Storage.GetData(orderId.Value);
                if (found_data != null)
                    found_data.SbpReturnStatus = SbpReturnStatus.Error;

                _logger.ErrorOrder($"Return from closed session failed. Set error status: {found_data != null}", orderId, ex, nameof(ReturnPaymentsFromClosedSessions));
                throw;
            }
            catch (Exception ex)
            {
                var data = Storage.GetData(orderId.Value);
                if (data != null)
                    data.SbpReturnStatus = SbpReturnStatus.Error;

                _logger.ErrorOrder("Error on processing return from closed sessions", orderId, ex, nameof(ReturnPaymentsFromClosedSessions));
                throw new PaymentActionFailedException(ex.Message);
            }
            finally
            {
                Storage.Save();
                Helper.Hide();
            }
        }

        /// <summary>
        /// Performs the refund after the customer is identified. It finds the original payment
        /// among the return's operations, checks the refundable amount, then sends the return
        /// request. Status changes are left for the caller's finally block to save.
        /// </summary>
        private static void CompleteReturn(decimal sum, Guid? orderId, SbpData data, CancelResponse returnQr)
        {
            data.SbpReturnStatus = SbpReturnStatus.CustomerIdentityObtained;
            var operations = SBP.GetOperations(new OperationsRequest { QrReturnId = returnQr.Data.QrReturnId, DeviceToken = Settings.Default.device_token });
            // Matches on the original payment id, so either path below queries details for that
            // same id.
            var op = operations?.Data?.FirstOrDefault(x => x.QrPaymentId == data.response.Data.QrPaymentId);
            OperationDetailedResponse details = null;

            var qrPaymentId = op?.QrPaymentId;
            // If the operation list lacks the payment, the detailed lookup by the stored id is
            // tried; an empty result marks the record Error and throws.
            if (qrPaymentId == null)
            {
                qrPaymentId = data.response.Data.QrPaymentId;
                details = SBP.GetDetailedOperation(qrPaymentId);

                if (details?.Data == null)
                {
                    data.SbpReturnStatus = SbpReturnStatus.Error;
                    throw new PaymentActionFailedException("Не найдена операця (0/10)");
                }
            }

            // Details are fetched here only when the operation was found in the list, since the
            // fallback already fetched them.
            if (details == null)
                details = SBP.GetDetailedOperation(op.QrPaymentId);

            var availableReturnAmount = (decimal)details.Data.AvailableReturnAmount;

            // The requested sum may equal the available amount but not exceed it. For example,
            // with 800 available, a sum of 1000 throws with the available amount in the message,
            // while 800 proceeds.
            if (sum > availableReturnAmount)
            {
                data.SbpReturnStatus = SbpReturnStatus.Error;
                throw new PaymentActionFailedException($"Доступная сумма для возврата: {availableReturnAmount}");
            }

            var response = SBP.Return(new ReturnRequest
            {
                Amount = sum,
                DeviceToken = Settings.Default.device_token,
                QrPaymentId = qrPaymentId,
                QrReturnId = returnQr.Data.QrReturnId
            });

            // A successful return marks the refund Completed, which makes later return calls exit
            // early. It also sets the order record to CANCELED, which Pay treats as no stored QR
            // for fastfood records.
            if (response.IsSuccess)
            {
                data.SbpReturnStatus = SbpReturnStatus.Completed;
                PluginContext.Operations.AddNotificationMessage($"Возврат на сумму {sum} успешно проведен", paymentSystemName);
                _logger.InfoOrder($"Update status {OrderStatusEnum.CANCELED}", orderId, nameof(CompleteReturn));
                data.status = OrderStatusEnum.CANCELED;
            }
            else
            {
                data.SbpReturnStatus = SbpReturnStatus.Error;
                throw new PaymentActionFailedException("Операция отменена. " + response.GetErrorDescription());
            }
        }

        /// <summary>
        /// Runs the same poll logic as BasicReturn without a window, cancel flag or single-check
        /// mode. It exits only through identification, a final error or an exhausted scan budget,
        /// which break the loop, or through an exception on a failed poll.
        /// </summary>
        private static StateReturnResponse PollReturnState(SbpData data, CancelResponse returnQr)
        {
            var state = default(StateReturnResponse);

            var maxCreatedRequestsCount = returnQr.Data.QrReturnBehaviorOptions.QrCodeScanWaitTimeout / returnQr.Data.QrReturnBehaviorOptions.QrCodeScanEventPollingInterval;

            _logger.InfoOrder($"maxCreatedRequestsCount: {maxCreatedRequestsCount}, wait for each request is {returnQr.Data.QrReturnBehaviorOptions.QrCodeScanEventPollingInterval} seconds", data.orderId, nameof(PollReturnState));

            do
            {
                state = SBP.GetReturnState(new StateReturnRequest { QrReturnId = returnQr.Data.QrReturnId });
                data.returnState = state;

                if (state == null || state.IsServerError || !state.IsSuccess)
                    throw new Exception(state?.GetErrorDescription());

                if (state.Data.Status == QrReturnState.CustomerIdentityObtained)
                {
                    data.SbpReturnStatus = SbpReturnStatus.CustomerIdentityObtained;
                    break;
                }
                // The counter persisted on the record is compared, so a return QR reused with an
                // old count can time out sooner.
                if ((state.Data.Status == QrReturnState.QrTokenCreated && data.requestsCount > maxCreatedRequestsCount) || (state.Data.Status == QrReturnState.Error && !state.IsServerError))
                {
                    data.SbpReturnStatus = SbpReturnStatus.Error;
                    break;
                }

                data.requestsCount++;
                Thread.Sleep(returnQr.Data.QrReturnBehaviorOptions.QrCodeScanEventPollingInterval * 1000);
            } while (true);

            return state;
        }

        /// <summary>
        /// Return payment.
        /// </summary>
        /// <param name="sum">Sum to be returned.</param>
        /// <param name="orderId">Order id for return.</param>
        /// <param name="transactionId">Transaction id.</param>
        /// <param name="pointOfSale">Point of sale.</param>
        /// <param name="cashier">Cashier.</param>
        /// <param name="printer">Receipt printer.</param>
        /// <param name="viewManager">View manager.</param>
        /// <param name="context">Used for getting payment setup</param>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder($"ReturnPayment on sum {sum}", orderId, nameof(ReturnPayment));
            // Runs the interactive refund: a fresh return QR, printed if configured, with a wait
            // window.
            BasicReturn(sum, orderId, printer);
        }

        /// <summary>
        /// Return payment without an order.
        /// </summary>
        /// <param name="sum">Sum to be returned.</param>
        /// <param name="orderId">Order id for return.</param>
        /// <param name="pointOfSale">Point of sale.</param>
        /// <param name="cashier">Cashier.</param>
        /// <param name="printer">Receipt printer.</param>
        /// <param name="viewManager">View manager.</param>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            // Only logs; no refund is made for this call.
            _logger.InfoOrder($"ReturnPaymentWithoutOrder on sum {sum}", orderId, nameof(ReturnPaymentWithoutOrder));
        }

        /// <summary>
        /// Return payment without dialogs.
        /// </summary>
        /// <param name="sum">Sum to be returned.</param>
        /// <param name="orderId">Order id for return.</param>
        /// <param name="transactionId">Transaction id.</param>
        /// <param name="pointOfSale">Point of sale.</param>
        /// <param name="cashier">Cashier.</param>
        /// <param name="printer">Receipt printer.</param>
        /// <param name="context">Used for getting payment setup</param>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"ReturnPaymentSilently on sum {sum}", orderId, nameof(ReturnPaymentSilently));
            // Same path as ReturnPayment with no view manager; BasicReturn still opens its wait
            // window.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// Performs additional action on payment item deleting.
        /// </summary>
        /// <param name="order">Order to change.</param>
        /// <param name="paymentItem">Payment item to be deleted.</param>
        /// <param name="cashier">Cashier.</param>
        /// <param name="operationService">Operation service.</param>
        /// <param name="printer">Receipt printer.</param>
        /// <param name="viewManager">View manager.</param>
        /// <param name="context">Used for getting payment setup</param>
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // do nothing
        }

        #endregion
    }
}
