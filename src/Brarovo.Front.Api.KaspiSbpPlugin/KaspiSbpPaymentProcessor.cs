/*
 * Runs a cashier payment through a QR payment service and keeps the outcome per order in Storage,
 * as SbpData records keyed by order id. Pay reuses or requests a payment QR, may print it, then
 * polls its state on the calling thread until it is processed, fails, times out or the cashier
 * closes the wait window. It stores PAID or CANCELED on the record. The silent-pay,
 * data-collection and payment-added hooks only read that record: a non-fastfood record marked PAID
 * lets the order through without a new QR. Returns, emergency cancels included, go through
 * BasicReturn. It gets a return QR, polls until the customer is identified, checks the amount
 * still returnable and then sends the return request.
 */
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.KaspiSbpPlugin.Properties;
using static Brarovo.Front.Api.KaspiSbpPlugin.KaspiSbpPlugin;
using Brarovo.Front.Api.UI;
using System;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

namespace Brarovo.Front.Api.KaspiSbpPlugin
{

    /// <summary>
    /// Derives from MarshalByRefObject so the host can call it through a remoting proxy across an
    /// application domain boundary.
    /// </summary>
    class KaspiSbpPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        public override object InitializeLifetimeService()
        {
            // A null lease means the remoting object never expires, so the proxy stays valid for
            // as long as the plugin is loaded.
            return null;
        }

        #region IPaymentProcessor

        public string PaymentSystemKey { get { return "KaspiSbp"; } }

        public string PaymentSystemName { get { return "KaspiSbp"; } }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // A null orderId is looked up as Guid.Empty.
            var data = Storage.GetData(orderId.GetValueOrDefault());
            PluginContext.Log.Info("Data: " + (data == null ? "null" : Newtonsoft.Json.JsonConvert.SerializeObject(data)));
            // Only a record that is not fastfood allows the silent path, whatever its status.
            // PaySilently then checks for PAID and throws if the order is not paid.
            if (data != null && !data.fastfood)
            {
                PluginContext.Log.Info("can pay silently");
                return true;
            }
            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            SbpData data = Storage.GetData(orderId);
            // With no record, or a fastfood record, nothing is checked here and payment goes on to
            // Pay. A non-fastfood record must already be PAID, or the payment is refused.
            if (data != null && !data.fastfood)
            {
                if (data.status == OrderStatusEnum.PAID)
                {
                    return;
                }
                throw new PaymentActionFailedException("Заказ не оплачен", false);
            }
        }

        public void Dispose()
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // An emergency cancel runs as an ordinary return with no view manager, so BasicReturn
            // runs with checkStatus false: it prints if configured and waits in a window.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var data = Storage.GetData(order.Id);
            if (data != null && !data.fastfood)
            {

                // For a non-fastfood order that is already paid, all three sum arguments of the
                // payment item are set to the stored paid sum, so the item matches what was
                // actually charged.
                if (data.status == OrderStatusEnum.PAID)
                {
                    operationService.ChangePaymentItemSum(data.sum, data.sum, data.sum, paymentItem, order, operationService.AuthenticateByPin("<pin>"));
                }


            }
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Returning false reports that no preliminary editing was done.
            return false;
        }




        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            WaitWindow wait_window = null;
            try
            {
                PluginContext.Log.Info("Pay order " + order.Id.ToString());
                // With no device token the payment fails before any request is made, and the outer
                // catch marks an existing record as Error.
                if (string.IsNullOrWhiteSpace(Settings.Default.device_token))
                {
                    PluginContext.Log.Info($"DeviceToken is not set for order " + order.Id.ToString());
                    throw new PaymentActionFailedException($"Добавьте торговую точку KaspiQr", false);
                }

                QrResponse qr = null;
                var data = Storage.GetData(order.Id);
                if (data != null)
                {
                    // A non-fastfood record that is already PAID ends Pay at once. Any other
                    // status reuses its stored QR and polls it again.
                    if (!data.fastfood)
                    {
                        if (data.status == OrderStatusEnum.PAID)
                        {
                            return;
                        }
                        else
                        {
                            qr = data.response;
                        }
                    }
                    else
                    {
                        // For fastfood records a CANCELED entry is dropped so that a fresh QR is
                        // requested. A NEW or PAID entry is reused only for the same sum. Example:
                        // stored 500 and requested 450 marks the old entry CANCELED/Error, saves
                        // it and requests a new QR for 450.
                        if (data.status == OrderStatusEnum.CANCELED)
                        {
                            data = null;
                        }
                        else if (data.status == OrderStatusEnum.NEW || data.status == OrderStatusEnum.PAID)
                        {
                            if (data.sum == sum)
                            {
                                qr = data.response;
                            }
                            else
                            {
                                PluginContext.Log.Info($"{order?.Id} update local status {OrderStatusEnum.CANCELED}. {data.sum} != {sum}");
                                data.status = OrderStatusEnum.CANCELED;
                                data.SbpStatus = SbpStatus.Error;
                                Storage.Save();
                                qr = null;
                                data = null;
                            }
                        }
                    }
                }
                // A new QR is requested only when no stored response could be reused.
                if (qr == null)
                {
                    qr = SBP.GetQr(sum);
                }
                if (qr == null || !qr.IsSuccess)
                {
                    PluginContext.Log.Error("QRCodeGenerationError");
                    // When no record is in hand, it is read again so that the generation failure
                    // can still be marked on a stored entry. qr may be null here, hence the
                    // null-conditional in the message.
                    if (data == null)
                    {
                        data = Storage.GetData(order.Id);
                    }
                    if (data != null)
                    {
                        data.SbpStatus = SbpStatus.QRCodeGenerationError;
                    }
                    throw new PaymentActionFailedException("Ошибка при создании QR. " + qr?.GetErrorDescription(), false);
                }
                // The slip is a doc element with a block named by the before_qr_size setting
                // holding the centered before text, then a qrcode element with a size attribute,
                // then the after block.
                var xDoc = new XElement("doc");
                var before = new XElement(Settings.Default.before_qr_size);
                before.Add(new XElement("center", Settings.Default.before_qr_text));
                var after = new XElement(Settings.Default.after_qr_size);
                after.Add(new XElement("center", Settings.Default.after_qr_text));
                xDoc.Add(before);
                var qrCode = new XElement("qrcode", qr.Data.QrToken);
                qrCode.SetAttributeValue("size", Settings.Default.qrsize);
                xDoc.Add(qrCode);
                xDoc.Add(after);

                if (Settings.Default.print_on_receipt_printer)
                {
                    printer.Print(new ReceiptSlip() { Doc = xDoc });
                }
                // A new fastfood record is stored for each attempt, even when the QR was reused,
                // so the polling result below is written to this record.
                data = new SbpData { orderId = order.Id, response = qr, sum = sum, fastfood = true };
                Storage.AddData(data);
                Storage.Save();

                bool cancel = false;
                // The payment methods from the QR response go to Helper.Show together with the
                // token and the sum.
                Helper.Show(qr.Data.QrToken, sum, qr.Data.PaymentMethods);

                // The window is created and shown through the UI dispatcher, because this method
                // blocks its own thread in the polling loop. Closing the window is the only way to
                // set cancel.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    wait_window?.Close();
                    wait_window = new WaitWindow($"Пожалуйста, подождите");
                    wait_window.Closing += (object o, System.ComponentModel.CancelEventArgs e) =>
                    {
                        cancel = true;
                    };
                    wait_window.Show();
                });

                StateResponse state = null;
                // Both limits count polls, not seconds. Example: a scan timeout of 180 with a
                // polling interval of 2 gives 90. A confirmation timeout of 60 gives 30.
                var maxCreatedRequestsCount = qr.Data.QrPaymentBehaviorOptions.QrCodeScanWaitTimeout / qr.Data.QrPaymentBehaviorOptions.StatusPollingInterval;
                var maxWaitRequestsCount = qr.Data.QrPaymentBehaviorOptions.PaymentConfirmationTimeout / qr.Data.QrPaymentBehaviorOptions.StatusPollingInterval;
                var requestsCount = 0;

                // Starts as QrTokenCreated, so the first polls do not reset the counter unless the
                // reported status differs.
                var cur_status = QrState.QrTokenCreated;

                PluginContext.Log.Info($"maxCreatedRequestsCount: {maxCreatedRequestsCount}, maxWaitRequestsCount: {maxWaitRequestsCount}, wait for each request is {qr.Data.QrPaymentBehaviorOptions.StatusPollingInterval} seconds");
                do
                {
                    state = SBP.GetState(new StateRequest()
                    {
                        QrPaymentId = qr.Data.QrPaymentId
                    });

                    if (state?.Data != null)
                    {
                        // A processed payment, or an error the response does not flag as a server
                        // error, ends polling. A server error is treated as passing and polling
                        // goes on.
                        if (state.Data.Status == QrState.Processed || (state.Data.Status == QrState.Error && !state.IsServerError))
                        {
                            break;
                        }
                        else
                        {
                            // A change of status restarts the count, so the Wait budget is
                            // measured from when the customer scanned.
                            if (cur_status != state.Data.Status)
                            {
                                cur_status = state.Data.Status;
                                requestsCount = 0;
                            }
                            // The check comes before the increment. With a limit of 90 the loop
                            // stops on the 92nd poll in the QrTokenCreated state, after about 91
                            // sleeps.
                            if ((state.Data.Status == QrState.QrTokenCreated && requestsCount > maxCreatedRequestsCount) || (state.Data.Status == QrState.Wait && requestsCount > maxWaitRequestsCount))
                            {
                                break;
                            }
                        }
                    }
                    // Polls that return no data still count, but only toward the status currently
                    // held in cur_status.
                    requestsCount++;

                    // StatusPollingInterval is in seconds. The cancel flag is read only after each
                    // sleep, so closing the window can take up to one interval to take effect.
                    System.Threading.Thread.Sleep(qr.Data.QrPaymentBehaviorOptions.StatusPollingInterval * 1000);

                } while (!cancel);

                // On cancel the window is already closing, so it is closed here only when the loop
                // ended on its own.
                if (!cancel)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        wait_window?.Close();
                    });
                }

                // Anything except Processed, whether a cancel, a timeout, an error or a null
                // state, marks the record CANCELED/Error, saves it and throws.
                if (state?.Data?.Status == QrState.Processed)
                {
                    data.status = OrderStatusEnum.PAID;
                    data.SbpStatus = SbpStatus.Processed;
                    data.state = state;
                    Storage.Save();
                }
                else
                {
                    PluginContext.Log.Info($"{order?.Id} update local status {OrderStatusEnum.CANCELED}. Operation canceled");
                    data.status = OrderStatusEnum.CANCELED;
                    data.SbpStatus = SbpStatus.Error;
                    data.state = state;
                    Storage.Save();
                    throw new PaymentActionFailedException("Операция отменена. " + state?.GetErrorDescription(), false);
                }
            }
            catch (PaymentActionFailedException ex)
            {
                // The record is looked up again by order id, because the local variable from the
                // try block is out of scope. The exception is rethrown unchanged.
                SbpData data = Storage.GetData(order.Id);
                PluginContext.Log.Error($"{ex.Message}. Set error status: {data != null}");
                if (data != null)
                {
                    data.SbpStatus = SbpStatus.Error;
                }
                throw;
            }
            catch (Exception ex)
            {
                // Unexpected errors close the wait window, mark the stored record as Error and are
                // wrapped so that the host gets a PaymentActionFailedException.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    wait_window?.Close();
                });
                PluginContext.Log.Error(ex.ToString());
                SbpData data = Storage.GetData(order.Id);
                if (data != null)
                {
                    data.SbpStatus = SbpStatus.Error;
                }

                throw new PaymentActionFailedException(ex.Message, false);
            }
            finally
            {
                // Runs on every exit path, including the early return for an already paid order.
                Helper.Hide();
            }
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info("PaySilently order " + order.Id.ToString() + " sum " + sum.ToString());
            SbpData data = Storage.GetData(order.Id);
            // Succeeds only when a record exists and is PAID. The serialized record is logged
            // before the refusal.
            if (data?.status == OrderStatusEnum.PAID)
            {
                PluginContext.Log.Info("PaySilently PAID");
                return;
            }
            PluginContext.Log.Info(Newtonsoft.Json.JsonConvert.SerializeObject(data));
            throw new PaymentActionFailedException("Order not paid", false);
        }

        /// <summary>
        /// With checkStatus true, this makes one status check on a stored return QR: no printing,
        /// no wait window and a single poll. Otherwise it requests a new return QR and waits for
        /// it. orderId must have a value.
        /// </summary>
        public void BasicReturn(decimal sum, Guid? orderId, IReceiptPrinter printer = null, bool checkStatus = false)
        {
            try
            {
                PluginContext.Log.Info("Return order " + orderId.ToString());

                var data = Storage.GetData(orderId.Value);
                // Only a status check with a stored return response reuses it. Every other call
                // asks the service for a new return QR.
                var returnResponse = checkStatus && data?.returnResponse != null ? data.returnResponse : SBP.GetReturnQr(orderId.Value);
                if (data != null)
                {
                    // The scan budget restarts with a new return QR; a reused one keeps its count.
                    if (data.returnResponse != returnResponse)
                        data.requestsCount = 0;
                    data.returnResponse = returnResponse;
                    // The return status is reset to QrTokenCreated on each call, before polling,
                    // and saved together with the response at Storage.Save below.
                    data.SbpReturnStatus = SbpReturnStatus.QrTokenCreated;
                }
                if (returnResponse != null)
                {
                    WaitWindow wait_window = null;
                    StateReturnResponse state = null;

                    // Printing is skipped for status checks. Without a passed printer it falls
                    // back to the host's receipt cheque printer and only logs a warning if there
                    // is none.
                    if (!checkStatus && Settings.Default.print_on_receipt_printer)
                    {
                        var xDoc = new XElement("doc");
                        var before = new XElement(Settings.Default.before_qr_size);
                        before.Add(new XElement("center", Settings.Default.before_return_qr_text));
                        var after = new XElement(Settings.Default.after_qr_size);
                        after.Add(new XElement("center", Settings.Default.after_return_qr_text));
                        xDoc.Add(before);
                        var qrCode = new XElement("qrcode", returnResponse.Data.QrToken);
                        qrCode.SetAttributeValue("size", Settings.Default.qrsize);
                        xDoc.Add(qrCode);
                        xDoc.Add(after);
                        if (printer == null)
                        {
                            var prn = PluginContext.Operations.TryGetReceiptChequePrinter(false);
                            if (prn == null)
                            {
                                PluginContext.Log.Warn("printer is null");
                            }
                            else
                            {
                                PluginContext.Operations.Print(prn, xDoc);
                            }
                        }
                        else
                        {
                            printer.Print(new ReceiptSlip() { Doc = xDoc });
                        }
                    }
                    Storage.Save();

                    bool cancel = false;
                    // No payment methods are passed for a return QR.
                    Helper.Show(returnResponse.Data.QrToken, sum, new string[0]);

                    if (!checkStatus)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            wait_window?.Close();
                            wait_window = new WaitWindow($"Пожалуйста, подождите");
                            wait_window.Closing += (object o, System.ComponentModel.CancelEventArgs e) =>
                            {
                                cancel = true;
                            };
                            wait_window.Show();
                        });
                    }

                    // Example: a scan timeout of 300 with a polling interval of 5 gives 60.
                    // Because data.requestsCount is stored on the record, status-check calls also
                    // spend this budget.
                    var maxCreatedRequestsCount = returnResponse.Data.QrReturnBehaviorOptions.QrCodeScanWaitTimeout / returnResponse.Data.QrReturnBehaviorOptions.QrCodeScanEventPollingInterval;
                    PluginContext.Log.Info($"maxCreatedRequestsCount: {maxCreatedRequestsCount}, wait for each request is {returnResponse.Data.QrReturnBehaviorOptions.QrCodeScanEventPollingInterval} seconds");

                    do
                    {
                        state = SBP.GetReturnState(new StateReturnRequest()
                        {
                            QrReturnId = returnResponse.Data.QrReturnId
                        });

                        // The latest state is kept on the record whether or not it carries data.
                        data.returnState = state;

                        if (state?.Data != null)
                        {
                            if (state.Data.Status == QrReturnState.CustomerIdentityObtained)
                            {
                                data.SbpReturnStatus = SbpReturnStatus.CustomerIdentityObtained;
                                break;
                            }
                            else if (state.Data.Status == QrReturnState.QrTokenCreated && data.requestsCount > maxCreatedRequestsCount)
                            {
                                data.SbpReturnStatus = SbpReturnStatus.Error;
                                break;
                            }
                            else if ((state.Data.Status == QrReturnState.Error) && !state.IsServerError)
                            {
                                data.SbpReturnStatus = SbpReturnStatus.Error;
                                break;
                            }
                        }
                        data.requestsCount++;
                        // A status check stops after one poll, without sleeping.
                        if (checkStatus)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(returnResponse.Data.QrReturnBehaviorOptions.QrCodeScanEventPollingInterval * 1000);

                    } while (!cancel);

                    if (!cancel)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            wait_window?.Close();
                        });
                    }
                    // A status check where the customer is not yet identified returns quietly,
                    // leaving QrTokenCreated or Error on the record for a later check.
                    if (state?.Data?.Status != QrReturnState.CustomerIdentityObtained && checkStatus)
                    {
                        return;
                    }
                    else if (state?.Data?.Status == QrReturnState.CustomerIdentityObtained)
                    {
                        data.SbpReturnStatus = SbpReturnStatus.CustomerIdentityObtained;
                        var operations = SBP.GetOperations(new OperationsRequest()
                        {
                            QrReturnId = returnResponse.Data.QrReturnId,
                            DeviceToken = Settings.Default.device_token
                        });
                        // The original payment is first looked for among the operations linked to
                        // this return QR. If it is not found, its details are fetched directly by
                        // the payment id stored on the record.
                        var cur_operation = operations?.Data?.FirstOrDefault(x => x.QrPaymentId == data.response.Data.QrPaymentId);
                        OperationDetailedResponse detailedOperation = null;
                        var id = cur_operation?.QrPaymentId;
                        if (cur_operation == null)
                        {
                            id = data.response.Data.QrPaymentId;
                            detailedOperation = SBP.GetDetailedOperation(id);
                            if (detailedOperation?.Data == null)
                            {
                                data.SbpReturnStatus = SbpReturnStatus.Error;
                                throw new PaymentActionFailedException($"Не найдена операця (0/10)", false);
                            }
                        }

                        // Reached when the payment was found in the operations list, so its
                        // details still have to be fetched.
                        if (detailedOperation == null)
                        {
                            detailedOperation = SBP.GetDetailedOperation(cur_operation.QrPaymentId);
                        }
                        // The requested sum must not exceed what is left to return. Example: an
                        // available amount of 300 and a request of 350 fails with the available
                        // amount in the message.
                        var return_sum = (decimal)detailedOperation.Data.AvailableReturnAmount;
                        if (sum > return_sum)
                        {
                            data.SbpReturnStatus = SbpReturnStatus.Error;
                            throw new PaymentActionFailedException($"Доступная сумма для возврата: {return_sum}", false);
                        }
                        var returnPaymentResponse = SBP.Return(new ReturnRequest()
                        {
                            Amount = sum,
                            DeviceToken = Settings.Default.device_token,
                            QrPaymentId = id,
                            QrReturnId = returnResponse.Data.QrReturnId
                        });
                        if (returnPaymentResponse.IsSuccess)
                        {
                            data.SbpReturnStatus = SbpReturnStatus.Completed;
                            PluginContext.Operations.AddNotificationMessage($"Возврат на сумму {sum} успешно проведен", PaymentSystemName);
                        }
                        else
                        {
                            data.SbpReturnStatus = SbpReturnStatus.Error;
                            throw new PaymentActionFailedException("Операция отменена. " + returnPaymentResponse.GetErrorDescription(), false);
                        }
                    }
                    else
                    {
                        data.SbpReturnStatus = SbpReturnStatus.Error;
                        throw new PaymentActionFailedException("Операция отменена. " + state?.GetErrorDescription(), false);
                    }
                    // Only a completed return reaches this point. It marks the order CANCELED and
                    // saves the record.
                    PluginContext.Log.Info($"orderId {orderId} update status {OrderStatusEnum.CANCELED}");
                    data.status = OrderStatusEnum.CANCELED;
                    Storage.Save();
                }
            }
            catch (PaymentActionFailedException)
            {
                // Any failure inside the return marks the stored record's return status as Error
                // before the exception is rethrown.
                SbpData data = Storage.GetData(orderId.Value);
                if (data != null)
                {
                    data.SbpReturnStatus = SbpReturnStatus.Error;
                }
                throw;
            }
            catch (Exception ex)
            {
                SbpData data = Storage.GetData(orderId.Value);
                if (data != null)
                {
                    data.SbpReturnStatus = SbpReturnStatus.Error;
                }
                PluginContext.Log.Error(ex.ToString());
                // Unexpected errors are logged and wrapped, matching the exception type the host
                // gets from Pay.
                throw new PaymentActionFailedException(ex.Message, false);
            }
            finally
            {
                Helper.Hide();
            }
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Status checking stays off here, so every host-initiated return gets a new return QR.
            BasicReturn(sum, orderId, printer);
        }

        /// <summary>
        /// Returns that have no order do nothing.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

        }
        #endregion
    }

}
