using System;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.KaspiQrPlugin.Extensions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.KaspiQrPlugin.Logger
{
    public class PluginLogger
    {
        readonly string _className;
        public PluginLogger(string className)
        {
            _className = className;
        }

        public void Info(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {message}");
        }

        public void InfoOrder(string message, Guid orderId, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
        }

        public void InfoOrder(string message, Guid? orderId, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
        }

        public void InfoOrder(string message, IOrder order, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
        }

        public void InfoCallerOnly([System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info( $"[{_className}:{caller}] {BuildMessageWithOrder(message: "", order: null)}");
        }

        public void InfoOrderCallerOnly(IOrder order,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info( $"[{_className}:{caller}] {BuildMessageWithOrder(message: "", order)}");
        }

        public void InfoOrderIdCallerOnly(Guid orderId,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info( $"[{_className}:{caller}] {BuildMessageWithOrderId(message: "", orderId)}");
        }

        public void InfoKOrder(string message, IKitchenOrder order,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info( $"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
        }

        public void InfoKOrderCallerOnly(IKitchenOrder order,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info( $"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message: "", order)}");
        }

        public void InfoKOrderId(string message, Guid orderId,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
        }

        public void InfoKOrderIdCallerOnly(Guid orderId,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message: "", orderId)}");
        }

        public void Warn(string message, Exception ex = null,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn( $"[{_className}:{caller}] {message}{(ex == null ? "": ". Ex: " + ex.ToString())}");
        }
        
        public void WarnOrder(string message, IOrder order, [System.Runtime.CompilerServices.CallerMemberName] string caller = "" )
        {
            WarnOrder(message, order, null, caller);
        }
        
        public void WarnOrder(string message, Guid orderId, [System.Runtime.CompilerServices.CallerMemberName] string caller = "" )
        {
            WarnOrder(message, orderId, ex: null, caller);
        }
        public void WarnOrder(string message, Guid? orderId, [System.Runtime.CompilerServices.CallerMemberName] string caller = "" )
        {
            WarnOrder(message, orderId, ex: null, caller);
        }

        public void WarnKOrder(string message, IKitchenOrder order, [System.Runtime.CompilerServices.CallerMemberName] string caller = "" )
        {
            WarnKOrder(message, order, ex: null, caller);
        }

        public void WarnKOrder(string message, Guid orderId, [System.Runtime.CompilerServices.CallerMemberName] string caller = "" )
        {
            WarnKOrder(message, orderId, ex: null, caller);
        }


        public void WarnOrder(string message, IOrder order, Exception ex,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn( $"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}{(ex == null ? "": ". Ex: " + ex.ToString())}");
        }
        
        public void WarnOrder(string message, Guid orderId, Exception ex,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn( $"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}{(ex == null ? "": ". Ex: " + ex.ToString())}");
        }
        
        public void WarnOrder(string message, Guid? orderId, Exception ex,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn( $"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}{(ex == null ? "": ". Ex: " + ex.ToString())}");
        }
        
        public void WarnKOrder(string message, IKitchenOrder order, Exception ex,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn( $"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}{(ex == null ? "": ". Ex: " + ex.ToString())}");
        }

        public void WarnKOrder(string message, Guid orderId, Exception ex,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}{(ex == null ? "" : ". Ex: " + ex.ToString())}");
        }



        public void Error(string message, Exception ex = null,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {message}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {message}", ex);
            }
        }
        
        public void ErrorOrder(string message, IOrder order,  [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            ErrorOrder(message, order, ex: null, caller);
        }

        public void ErrorKOrder(string message, IKitchenOrder order,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, order, ex: null, caller);
        }

        public void ErrorOrder(string message, Guid orderId,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            ErrorOrder(message, orderId, ex: null, caller);
        }

        public void ErrorOrder(string message, Guid? orderId,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            ErrorOrder(message, orderId, ex: null, caller);
        }

        public void ErrorKOrder(string message, Guid orderId,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, orderId, ex: null, caller);
        }

        public void ErrorOrder(string message, IOrder order, Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}", ex);
            }
        }
        
        public void ErrorOrder(string message, Guid orderId, Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
            }
        }

        public void ErrorKOrder(string message, IKitchenOrder order, Exception ex,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}", ex);
            }
        }

        public void ErrorKOrder(string message, Guid orderId, Exception ex,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}", ex);
            }
        }
        
        public void ErrorOrder(string message, Guid? orderId, Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
            }
        }

        private string BuildMessageWithOrder(string message, IOrder order = null)
        {
            if (order == null)
            {
                return message;
            }
            var logOrdermessage = BuildOrderMessage(order);
            if (string.IsNullOrEmpty(message))
            {
                return logOrdermessage;
            }

            if (string.IsNullOrEmpty(logOrdermessage))
            {
                return message;
            }

            return message + $" ({logOrdermessage})";
        }

        private string BuildMessageWithOrderId(string message, Guid orderId)
        {
            var logOrderIdMessage = BuildOrderIdMessage( orderId);
            if (string.IsNullOrEmpty(message))
            {
                return logOrderIdMessage;
            }

            return message + $" ({logOrderIdMessage})";
        }

        private string BuildMessageWithOrderId(string message, Guid? orderId)
        {
            if (!orderId.HasValue)
            {
                return message;
            }

            return BuildMessageWithOrderId(message, orderId.Value);
        }
        
        private string BuildMessageWithKitchenOrder(string message, IKitchenOrder order = null)
        {
            if (order == null)
            {
                return message;
            }

            var logKOrderMessage = BuildKitchenOrderMessage(order);
            if (string.IsNullOrEmpty(message))
            {
                return logKOrderMessage;
            }

            if (string.IsNullOrEmpty(logKOrderMessage))
            {
                return message;
            }

            return message + $" ({logKOrderMessage})";
        }

        private string BuildMessageWithKitchenOrderId(string message, Guid orderId)
        {
            var logKOrderIdMessage = BuildKitchenOrderIdMessage(orderId);
            if (string.IsNullOrEmpty(message))
            {
                return logKOrderIdMessage;
            }

            return message + $" ({logKOrderIdMessage})";
        }

        
        private string BuildOrderMessage(IOrder order = null)
        {
            if (order == null)
            {
                return "";
            }

            return $"O #{order.Number}-{order.Id.ToTrimString()}";
        }

        private string BuildOrderIdMessage(Guid orderId)
        {
            return $"O-{orderId.ToTrimString()}";
        }

        private string BuildKitchenOrderMessage(IKitchenOrder order = null)
        {
            if (order == null)
            {
                return "";
            }

            return $"KO #{order.Number}-{order.Id.ToTrimString()}";
        }

        private string BuildKitchenOrderIdMessage(Guid orderId)
        {
            return $"KO-{orderId.ToTrimString()}";
        }
    }
}
