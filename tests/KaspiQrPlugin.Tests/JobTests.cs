using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.KaspiSbpPlugin;
using Brarovo.Front.Api.KaspiSbpPlugin.Properties;
using Xunit;

namespace KaspiQrPlugin.Tests
{
    /// <summary>One test a job (names as in the design map), through the plug-in as the front joins it.</summary>
    [Collection("front")]
    public class JobTests
    {
        /// <summary>
        /// The one fixture instance shared by every test in the collection; it also holds the
        /// orders and documents left by the other tests.
        /// </summary>
        readonly FrontFixture f;
        public JobTests(FrontFixture fixture) { f = fixture; }

        [Fact]
        public void J1_Start_RegistersEverythingBeforeTheUiDispatcherFails()
        {
            // The plug-in's constructor threw while loading the PresentationFramework assembly,
            // and the fixture kept that exception; the checks below show that every registration
            // was made before the throw.
            Assert.IsType<FileNotFoundException>(f.StartError);
            Assert.Contains("PresentationFramework", f.StartError.Message);
            Assert.Contains("KaspiQr: Номер заведения", f.Front.PluginButtons);
            foreach (var name in new[] { "GetSbpPaymentUrl", "SmartGetSbpPaymentUrl", "GetSbpPaymentStatus", "GetSbpReturnUrl", "GetSbpReturnStatus" })
                Assert.Contains("SbpPluginOperations/" + name, f.Front.ExternalOperations);
            Assert.Equal("KaspiSbp", Assert.Single(f.Front.PaymentSystems).PaymentSystemKey);
            Assert.Single(f.Front.ChequeTaskProcessors);
            // Exactly one handler on each of these three lists.
            Assert.Equal(1, f.Front.BillChequePrinting.Count);
            Assert.Equal(1, f.Front.CashChequePrinting.Count);
            Assert.Equal(1, f.Front.CafeSessionClosing.Count);
        }

        [Fact]
        public void J2_TradePoint_RegistersTheDevice_AndRefusesWrongNumbers()
        {
            // The token from the fixture's registration at 777; the refused numbers below must
            // leave it unchanged.
            var token = Settings.Default.device_token;
            // The plug-in rejects 0 with its own popup, so no registration call reaches Kaspi.
            f.Front.ViewManager.NumberAnswers.Enqueue(0);
            f.Front.PressPluginButton("KaspiQr: Номер заведения");
            Assert.Contains("Неверное значение: Введите значение больше 1", f.Front.ViewManager.Popups);
            f.Front.ViewManager.NumberAnswers.Enqueue(999);
            f.Front.PressPluginButton("KaspiQr: Номер заведения");
            Assert.Contains(f.Front.ViewManager.Popups, p => p.Contains("Торговая точка не найдена"));
            Assert.Equal(token, Settings.Default.device_token);

            f.Front.ViewManager.NumberAnswers.Enqueue(888);
            f.Front.PressPluginButton("KaspiQr: Номер заведения");
            Assert.Equal("888", Settings.Default.trade_point_id);
            Assert.NotEqual(token, Settings.Default.device_token);
            var orderId = f.Front.CreateOrder(100);
            Assert.Equal("888", f.Kaspi.Payment(f.PrintBill(orderId)).TradePointId);
        }

        [Fact]
        public void J3_BillQr_IsForWhatIsLeftToPay()
        {
            var orderId = f.Front.CreateOrder(1500);
            f.Front.AddPayment(orderId, "Наличные", 500);
            var token = f.PrintBill(orderId);
            // The QR is for 1500 minus the 500 cash payment, which is 1000.
            Assert.Equal(1000, f.Kaspi.Payment(token).Amount);
            Assert.Equal(token, f.Operation("GetSbpPaymentUrl", orderId));
            // Printed is filled from other threads, hence the lock; the same token also goes to
            // the "report" printer.
            lock (f.Front.Printed) Assert.Contains(f.Front.Printed, p => p.Printer == "report" && p.Document.Element("qrcode").Value == token);

            var paidId = f.Front.CreateOrder(700);
            f.Front.AddPayment(paidId, "Наличные", 700);
            // The 700 order is fully paid by 700 in cash, so nothing is left for a QR and no bill
            // document is returned.
            Assert.Empty(f.Front.PrintBill(paidId));
        }

        [Fact]
        public void J4_BackgroundCheck_PaysTheOrderOnceTheBankConfirms()
        {
            // An open order whose payment the bank no longer knows: its status comes back with no
            // data, the entry stays pending, and the entries after it are still checked.
            var lostId = f.Front.CreateOrder(100);
            // The 30-second waits keep this entry from timing out the way the unscanned QR does in
            // the test below, so it stays pending while the paid order closes.
            var options = new QrPaymentBehaviorOptions { StatusPollingInterval = 1, QrCodeScanWaitTimeout = 30, PaymentConfirmationTimeout = 30 };
            var lost = new SbpData { orderId = lostId, sum = 100, response = new QrResponse { StatusCode = "0", Data = new QrData { QrPaymentId = "lost", QrPaymentBehaviorOptions = options } } };
            KaspiSbpPlugin.Storage.AddData(lost);

            var (orderId, token) = f.PaidOrder(1000);
            Assert.Equal(OrderStatusEnum.NEW, lost.status);
            f.Front.AddPayment(lostId, "Наличные", 100);
            // Paying the lost order in cash closes it; J5 shows that a cash receipt marks a
            // pending entry Error.
            f.Front.PayOrder(lostId);
            var order = f.Front.GetOrderById(orderId);
            // The only payment is the one the poll timer added on closing: KaspiSbp, 1000,
            // processed.
            var kaspi = Assert.Single(order.Payments);
            Assert.Equal("KaspiSbp", kaspi.Type.Name);
            Assert.Equal(1000, kaspi.Sum);
            Assert.True(kaspi.IsProcessed);
            Assert.Equal("Processed", f.Operation("GetSbpPaymentStatus", orderId));
            Assert.True(f.HasMessage("notification", $"Заказ {order.Number} оплачен"));
            Assert.Contains(token, f.Front.TryGetOrderExternalDataByKey(order, "KaspiSbp"));

            // A delivery order is billed at its full sum; the Kaspi payment set is what the QR was for.
            var deliveryId = f.Front.CreateOrder(900, delivery: true);
            f.Front.AddPayment(deliveryId, "Наличные", 300);
            var deliveryToken = f.PayByQr(deliveryId);
            // The QR is for the full 900, not 900 − 300 = 600 as the J3 calculation would give.
            Assert.Equal(900, f.Kaspi.Payment(deliveryToken).Amount);
            // After closing, the 300 cash payment is gone and only the 900 Kaspi payment remains.
            Assert.Equal(900, Assert.Single(f.Front.GetOrderById(deliveryId).Payments).Sum);
        }

        [Fact]
        public void J4_BackgroundCheck_CustomersCancelEndsInError()
        {
            var orderId = f.Front.CreateOrder(300);
            var token = f.PrintBill(orderId);
            f.Kaspi.Scan(token, FrontFixture.Phone);
            f.Kaspi.CancelPayment(token);
            FrontFixture.WaitFor(() => f.Operation("GetSbpPaymentStatus", orderId) == "Error");
            var number = f.Front.GetOrderById(orderId).Number;
            Assert.True(f.HasMessage("error", $"Заказ {number} не закрыт (заказ отменен клиентом, или возникла ошибка во время проведения операции)"));
            // The order is not closed and stays at Bill.
            Assert.Equal(OrderStatus.Bill, f.Front.GetOrderById(orderId).Status);
        }

        [Fact]
        public void J4_BackgroundCheck_UnscannedQrPastItsBudgetIsDropped()
        {
            var orderId = f.Front.CreateOrder(200);
            f.PrintBill(orderId);
            FrontFixture.WaitFor(() => f.Operation("GetSbpPaymentStatus", orderId) == "QRCodeGenerationError");
            // Once dropped, the order has no QR URL, and the operation throws.
            Assert.Throws<Exception>(() => f.Operation("GetSbpPaymentUrl", orderId));
        }

        [Fact]
        public void J5_CashReceipt_DropsThePendingQr()
        {
            var orderId = f.Front.CreateOrder(800);
            f.PrintBill(orderId);
            f.Front.AddPayment(orderId, "Наличные", 800);
            f.Front.PayOrder(orderId);
            // The pending QR is marked Error rather than removed.
            Assert.Equal("Error", f.Operation("GetSbpPaymentStatus", orderId));
        }

        [Fact]
        public void J6_ShiftClose_DropsRecordsNoLongerNew()
        {
            var pendingId = f.Front.CreateOrder(400);
            var pendingToken = f.PrintBill(pendingId);
            var cashId = f.Front.CreateOrder(500);
            f.PrintBill(cashId);
            f.Front.AddPayment(cashId, "Наличные", 500);
            f.Front.PayOrder(cashId);
            Assert.Equal("Error", f.Operation("GetSbpPaymentStatus", cashId));

            f.Front.CloseShift();
            // Closing the shift removed the Error entry, so the order now reads like an unknown
            // order (see J7). The still-NEW entry is kept, so its URL is the same token as before.
            Assert.Equal("QRPreparation", f.Operation("GetSbpPaymentStatus", cashId));
            Assert.Equal(pendingToken, f.Operation("GetSbpPaymentUrl", pendingId));
        }

        [Fact]
        public void J7_Operations_SmartUrlIssuesAFreshQr_AndUnknownOrdersArePreparing()
        {
            var orderId = f.Front.CreateOrder(900);
            var first = f.PrintBill(orderId);
            // Issues a new QR even though a pending one exists, and the new one replaces it for
            // GetSbpPaymentUrl.
            var fresh = f.Operation("SmartGetSbpPaymentUrl", orderId);
            Assert.NotEqual(first, fresh);
            Assert.Equal(900, f.Kaspi.Payment(fresh).Amount);
            Assert.Equal(fresh, f.Operation("GetSbpPaymentUrl", orderId));

            var unknown = f.Front.CreateOrder(100);
            Assert.Equal("QRPreparation", f.Operation("GetSbpPaymentStatus", unknown));
            Assert.Equal("QRPreparation", f.Operation("GetSbpReturnStatus", unknown));
        }

        [Fact]
        public void J8_PaymentScreen_RefusesKaspiWhileTheQrIsUnpaid()
        {
            var orderId = f.Front.CreateOrder(1200);
            f.PrintBill(orderId);
            // While the order's QR is unpaid, adding a KaspiSbp payment by hand is refused and no
            // payment is recorded.
            var refused = Assert.Throws<PaymentActionFailedException>(() => f.Front.AddPayment(orderId, "KaspiSbp", 1200));
            Assert.Equal("Заказ не оплачен", refused.Message);
            Assert.Empty(f.Front.GetOrderById(orderId).Payments);
        }

        [Fact]
        public void J10_PastOrder_RefundedByItsReturnCheque()
        {
            var (orderId, token) = f.PaidOrder(1000);
            f.Front.CloseShift();
            // Closing the shift dropped the processed entry, so the refunds below start from the
            // order alone.
            Assert.Equal("QRPreparation", f.Operation("GetSbpPaymentStatus", orderId));

            Settings.Default["Lite_Access_Enable"] = true;
            // With Lite_Access_Enable on, the return cheque prints no return QR. The finally
            // resets the shared setting for the other tests.
            try { f.Front.PrintReturnCheque(orderId, "KaspiSbp", 400); }
            finally { Settings.Default["Lite_Access_Enable"] = false; }
            Assert.Null(ReturnQrPrinted(0));

            // Only documents printed from here on are searched, so a return QR left by another
            // test is not picked up.
            var printed = PrintedCount();
            // Run as a task because the call waits for the customer to scan the return QR printed
            // during it.
            var above = Task.Run(() => f.Front.PrintReturnCheque(orderId, "KaspiSbp", 1500));
            FrontFixture.WaitFor(() => ReturnQrPrinted(printed) != null);
            f.Kaspi.Scan(ReturnQrPrinted(printed), FrontFixture.Phone);
            // Wait wraps the plug-in's refusal in an AggregateException.
            var refused = Assert.Throws<AggregateException>(() => above.Wait(TimeSpan.FromSeconds(30)));
            Assert.IsType<PaymentActionFailedException>(refused.InnerException);
            Assert.Contains("Ошибка: Доступная сумма для возврата: 1000", f.Front.ViewManager.Popups);
            Assert.Equal(1000, f.Kaspi.Payment(token).Available);

            f.Front.PrintReturnCheque(orderId, "KaspiSbp", 400);
            // 1000 − 400 = 600 left to return.
            Assert.Equal(600, f.Kaspi.Payment(token).Available);
            Assert.True(f.HasMessage("notification", "Возврат на сумму 400 успешно проведен"));
        }

        [Fact]
        public void J11_CustomerDisplay_ShowsTheBillQr_AndIsClearedByTheCashReceipt()
        {
            var orderId = f.Front.CreateOrder(650);
            f.PrintBill(orderId);
            // With qr_display_type 2 from the fixture, printing the bill posted to the display's
            // /show.
            Assert.True(f.Display.Showing);
            Assert.Contains("QR для оплаты счёта, sum 650", f.Display.LastLine);
            // These four bytes are the PNG file signature, so the image that was sent was saved as
            // PNG.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(f.DisplayPng).Take(4));

            f.Front.AddPayment(orderId, "Наличные", 650);
            f.Front.PayOrder(orderId);
            // The cash receipt posted to /hide.
            Assert.False(f.Display.Showing);
        }

        int PrintedCount()
        {
            lock (f.Front.Printed) return f.Front.Printed.Count;
        }

        /// <summary>The token of a return QR printed on the receipt printer after the first skip documents.</summary>
        string ReturnQrPrinted(int skip)
        {
            // Picks receipt-printer documents whose first element holds before_return_qr_text and
            // returns the qrcode of the last one, or null if there is none.
            lock (f.Front.Printed)
                return f.Front.Printed.Skip(skip)
                    .Where(p => p.Printer == "receipt" && p.Document.Elements().First().Value == Settings.Default.before_return_qr_text)
                    .Select(p => p.Document.Element("qrcode").Value).LastOrDefault();
        }
    }
}
