/*
 * Before a cheque action runs, a cheque linked to an earlier order gets a Kaspi refund for its
 * card payment of the plugin's payment type. BeforeDoChequeAction is the only hook here that does
 * any work; every other before and after hook has an empty body. When there is no past order or no
 * matching payment, it returns null and the cheque goes on untouched. Errors are logged, and then
 * they are either absorbed or shown to the cashier and rethrown.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.KaspiQrPlugin.Logger;
using Brarovo.Front.Api.UI;
using System;
using System.Linq;

namespace Brarovo.Front.Api.KaspiQrPlugin
{
    using KaspiSbpPlugin = Brarovo.Front.Api.KaspiSbpPlugin.KaspiSbpPlugin;

    internal class ChequeTaskProcessor : IChequeTaskProcessor
    {
        /// <summary>
        /// One static logger serves every instance; each message in BeforeDoChequeAction is tagged
        /// with the past order id.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger(nameof(ChequeTaskProcessor));

        public bool IsPrimary { get; } = true;

        public void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
        }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Every path that returns gives null, so this hook never swaps in its own result; the only
        /// way it stops the cheque action is by rethrowing from the catch block.
        /// </summary>
        public BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            try
            {
                // A cheque with no past order id is not a return against an earlier order, so no
                // refund is attempted and nothing is logged.
                if (!chequeExtensions.PastOrderId.HasValue) return null;

                _logger.InfoOrder($"Cheque task data: {JsonConvert.SerializeObject(chequeTask)}", chequeExtensions.PastOrderId);

                // The payment is matched only by its name against the plugin's payment type. If
                // several payments have that name, only the first one's sum is refunded.
                var kaspiPayment = chequeTask.CardPayments.FirstOrDefault(x => x.Name == KaspiSbpPlugin.PaymentType.Name);

                if (kaspiPayment == null) return null;

                // The refund amount is the matched card payment's sum as it stands on this cheque,
                // not the full amount of the past order.
                KaspiSbpPlugin.ReturnPastOrder(chequeExtensions.PastOrderId.Value, kaspiPayment.Sum);
                return null;
            }
            catch (Exception exception)
            {
                // The exception is logged. A refund that is not allowed lets the cheque action go
                // on; a failed refund is shown to the cashier and stops it.
                _logger.Error("Error while processing cheque task before check action", exception);
                if (exception is PaymentActionCancelledException) return null;
                viewManager.ShowOkPopup("Ошибка", exception.Message);
                // A bare throw rethrows the same exception with its stack trace, after the popup
                // has been dismissed, so the caller sees the failure.
                throw;
            }
        }

        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }
    }
}
