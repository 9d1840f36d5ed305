/*
 * Starts the Logus integration as soon as the host constructs the plugin. It checks the
 * configuration in a fixed order (PIN, discount type, package codes, discount flags, API
 * settings), connects the API client, and then registers an order-screen button and handlers for
 * order and payment-screen notifications. All of these handles go into one composite that Dispose
 * releases. A failed check posts an error to the front UI and throws, and the constructor catches
 * this, logs it and shuts the plugin down. The static fields (ApiClient, DiscountType,
 * Credentials, package codes) are shared with the handlers that run later.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Get.Front.Logus.Api;
using Get.Front.Logus.DB;
using Get.Front.Logus.DTOs;
using Get.Front.Logus.Handlers;
using Get.Front.Logus.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Get.Front.Logus
{
    [PluginLicenseModuleId(21016318)]
    public class LogusPlugin : IFrontPlugin, IDisposable
    {
        private const string _source = "LogusPlugin";
        /// <summary>
        /// Read once when the type is initialized, so a PIN changed in settings afterwards is not
        /// seen by this field.
        /// </summary>
        private static readonly string _pin = Settings.Default.IikoUserPin;
        public static Resto.Front.Api.Data.Security.ICredentials Credentials;
        public static IDiscountType DiscountType;
        public const string Sender = "Get.Front.Logus";
        public const string OlapExternalKey = "Logus";
        public const string OrderExternalKey = "LogusUser";
        public const string UsersExternalKey = "TodayLogusUsers";
        public const string ApiExternalKey = "LogusApi";
        /// <summary>
        /// AllInCode and OneTimeServiceCode are copied from settings at type initialization and
        /// compared by DialogHandler with transaction codes. The validity checks below read
        /// Settings.Default directly instead.
        /// </summary>
        public static string AllInCode = Settings.Default.AllInCode;
        public static string OneTimeServiceCode = Settings.Default.OneTimeServiceCode;
        /// <summary>
        /// Holds every registration made in StartPlugin. It stays null if startup threw before the
        /// assignment.
        /// </summary>
        private static CompositeDisposable _subs;
        public static ApiClient ApiClient;
        private bool _allInCodeCorrected => !string.IsNullOrEmpty(Settings.Default.AllInCode);
        private bool _oneTimeServiceCodeCorrected => !string.IsNullOrEmpty(Settings.Default.OneTimeServiceCode);
        /// <summary>
        /// Reads DiscountType, so it may only be evaluated after DiscountCreated has found one. Its
        /// flag set is the same as the filter in WriteDiscountsToLog.
        /// </summary>
        private bool _discountCorrected => !DiscountType.Deleted
                                       && DiscountType.IsActive
                                       && DiscountType.CanApplyManually
                                       && DiscountType.CanApplySelectively
                                       && DiscountType.DiscountByFlexibleSum
                                       && DiscountType.CanApplyByDiscountCard
                                       && !DiscountType.IsAutomatic
                                       && !DiscountType.CanApplyByCardNumber;
        private bool _apiSettingsCorrect => !string.IsNullOrEmpty(Settings.Default.Url)
                                            && !string.IsNullOrEmpty(Settings.Default.ApiLogin)
                                            && !string.IsNullOrEmpty(Settings.Default.ApiPassword);
        

        public LogusPlugin()
        {
            try
            {
                StartPlugin();
            }
            catch (Exception e)
            {
                // StartApiClient().Wait() wraps async failures in an AggregateException, so the
                // short log uses the inner exception when one exists. Every startup failure ends
                // in Shutdown, so no registrations are kept.
                LogHandler.ErrorLog(_source, e.InnerException ?? e);
                LogHandler.FullErrorLog(_source, e);
                PluginContext.Shutdown(); 
            }
        }

        /// <summary>
        /// Start plugin.
        /// <para>Method to start the plugin. Running check methods <see cref="PinCorrect"/>, <see cref="DiscountCreated"/>, <see cref="_allInCodeCorrected"/>, <see cref="_oneTimeServiceCodeCorrected"/>, <see cref="_discountCorrected"/>, <see cref="_apiSettingsCorrect"/>.
        /// After successfull verification start buttons and subscibe to plugin’s events. </para>
        /// </summary>
        private void StartPlugin()
        {
            if (!PinCorrect())
            {
                // Each failed check first shows its message in the front UI and then throws. The
                // exception text is what reaches the log through the constructor.
                PluginContext.Operations.AddErrorMessage("Некорректный пин-код в конфигурационном файле. Укажите корректный пин-код и перезагрузите iikoFront.", Sender);
                throw new Exception("Incorrect PIN code in the configuration file.");
            }

            // Must come before the _discountCorrected check, which reads the DiscountType this
            // call assigns.
            if (!DiscountCreated())
            {
                PluginContext.Operations.AddErrorMessage("Не настроена скидка для работы с заказами с гостями Logus. Настройте скидку и перезагрузите iikoFront.", Sender);
                throw new Exception("The discount for working with orders with Logus guests is not configured.");
            }

            if (!_allInCodeCorrected)
            {
                PluginContext.Operations.AddErrorMessage("Не задан код для пакет ALL IN. Настройте код пакета и перезагрузите iikoFront.", Sender);
                throw new Exception("Incorrect setting for ALL IN pack.");
            }
            
            if (!_oneTimeServiceCodeCorrected)
            {
                PluginContext.Operations.AddErrorMessage("Не задан код для разовой услуги. Настройте код разовой услуги и перезагрузите iikoFront.", Sender);
                throw new Exception("Incorrect setting for One-time service.");
            }

            if (!_discountCorrected)
            {
                PluginContext.Operations.AddErrorMessage($"Некорректная настройка у скидкм '{DiscountType.Name}'. Настройте скидку и перезагрузите iikoFront.", Sender);
                throw new Exception($"Incorrect setting for discount '{DiscountType.Name}'.");
            }
            
            if (!_apiSettingsCorrect)
            {
                PluginContext.Operations.AddErrorMessage("Некорректные настройки подключения к API в конфигурационном файле плагина для подключения к серверу Logus!", Sender);
                throw new Exception("Incorrect API connection settings in the plugin configuration file for connecting to the Logus server.");
            }

            // Blocks until connecting is finished. Only exceptions stop startup here: a false ping
            // result, or the connection-failure branch that returns false, lets registration go
            // on.
            StartApiClient().Wait();
            
            var subs = new CompositeDisposable();
            // Added to the composite so the API client is disposed together with the
            // subscriptions.
            subs.Add(ApiClient);
            // The button handler receives the order, operation service and view manager as the
            // tuple DialogHandler.SearchClient takes.
            subs.Add(
                PluginContext.Operations.AddButtonToOrderEditScreen("Logus",
                    DialogHandler.SearchClient));

            subs.Add(
                PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(OrderHandler.ApplyDiscountForOrder)); //для применения скидки, если стоит во вкладке "Печать заказа"

            // Passes only updates to orders still in New status, last changed on this terminal,
            // with at least one non-deleted item. For example, an order edited on another
            // terminal, or one whose items are all deleted, is skipped.
            subs.Add(
                PluginContext.Notifications.OrderChanged
                    .Where(x => x.Entity.Status == OrderStatus.New &&
                                x.Entity.LastChangedTerminalId == PluginContext.Operations.GetHostTerminal().Id
                                && x.EventType == Resto.Front.Api.Data.Common.EntityEventType.Updated && 
                                x.Entity.Items.Where(d => !d.Deleted).ToList().Count > 0) //если новый заказ был изменён, то пытаемся применить скидку Logus
                                .Subscribe(x =>
            {
                OrderHandler.ApplyDiscountForOrderItems(x.Entity);
            }));
            
            // A second handler on the same notification, so each navigation to the payment screen
            // reaches both ApplyDiscountForOrder and AddPublicExternalData.
            subs.Add(
                PluginContext.Notifications.NavigatingToPaymentScreen.
                    Subscribe(OrderHandler.AddPublicExternalData));
            
            // Assigned only after every registration has succeeded, so Dispose sees either nothing
            // or the whole set.
            _subs = subs;
            
            CustomDataDb.RemoveOldData(); // при запуске плагина удаляем данные старше месяца.

            LogHandler.InfoLog($"Get.Front.Logus successfully started");
            PluginContext.Operations.AddNotificationMessage("Get.Front.Logus - Плагин успешно запущен!", Sender);
        }
        
        /// <summary>
        /// Start Api Client.
        /// <para> Creates an instance of a class <see cref="Api.ApiClient"/>. Gets and updates the header. Pinging authorization. </para>
        /// </summary>
        /// <returns> Returns the result of a ping of the server authorization.</returns>
        private static async Task<bool> StartApiClient()
        {
            // The catch filters below match exception message text, in that exact wording, in the
            // inner exception chain. Failures with other wording or other exception types
            // propagate to the constructor and shut the plugin down.
            try
            {
                ApiClient = new ApiClient();
                // A stored header from GetHeader is reused when present, and Authorization is
                // called only otherwise. A null from both is treated as a wrong login or password.
                // The header is passed to UpdateHeader before the ping.
                var auth = ApiClient.GetHeader();
                if (auth == null)
                {
                    auth = await ApiClient.Authorization();
                }

                if (auth == null)
                {
                    PluginContext.Operations.AddErrorMessage("Некорректно указан(-ы) логин и(-ли) пароль для подключения к серверу Logus.", Sender);
                    throw new Exception("Incorrect username or password.");
                }
                
                ApiClient.UpdateHeader(auth);

                return await ApiClient.AuthorizationPing();
            }
            catch (Exception e) when (e.InnerException is WebException we &&
                                      we.Message.Contains("Невозможно соединиться с удаленным сервером"))
            {
                // An unreachable server is logged and reported, but the method returns false
                // instead of throwing, so startup continues without a working connection.
                LogHandler.ErrorLog("Check your internet connection, failed to connect to the Logus server.");
                LogHandler.FullErrorLog(_source, we);
                PluginContext.Operations.AddErrorMessage("Проверьте подключение к интернету, не удалось соединиться с сервером Logus.", Sender);
                return false;
            }
            catch (Exception e) when (e.InnerException?.InnerException is SocketException se &&
                         se.Message.Contains("Попытка установить соединение была безуспешной"))
            {
                // Unlike the unreachable-server case, a failed socket attempt here or a
                // packet-format error below counts as a configuration error and is rethrown to
                // stop the plugin.
                LogHandler.FullErrorLog(_source, se);
                PluginContext.Operations.AddErrorMessage("Некорректно указан адрес сервера Logus в конфигурационном файле. Исправьте адрес сервера и перезагузите iikoFront.", Sender);
                throw new Exception("The Logus server address is incorrectly specified in the configuration file."); 
            }
            catch (Exception e) when (e.InnerException?.InnerException is IOException ioe &&
                         ioe.Message.Contains("Сбой установки соединения из-за неожиданного формата пакета"))
            {
                LogHandler.FullErrorLog(_source, ioe);
                PluginContext.Operations.AddErrorMessage("Проверьте протокол адреса сервера Logus в конфигурационном файле и перезагрузите iikoFront.", Sender);
                throw new Exception("Check the server address protocol in the configuration file");
            }
        }
        
        /// <summary>
        /// Check pin in configuration file.
        /// </summary>
        private static bool PinCorrect()
        {
            try
            {
                // An empty PIN fails without calling the host, and any exception from
                // AuthenticateByPin also yields false.
                if (string.IsNullOrEmpty(_pin))
                {
                    return false;
                }
                // The public static Credentials field is set only when authentication succeeds.
                Credentials = PluginContext.Operations.AuthenticateByPin(_pin);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Check discount in configuration file.
        /// </summary>
        private static bool DiscountCreated()
        {
            // Guid.Parse runs for each discount inside the predicate. If DiscountId is not a valid
            // GUID and discount types exist, it throws a FormatException that reaches the
            // constructor. With an empty list it is never called and the method just returns
            // false.
            DiscountType = PluginContext.Operations.GetDiscountTypes()?.
                FirstOrDefault(d => d.Id == Guid.Parse(Settings.Default.DiscountId));
            
            if (DiscountType != null)
                return true;
            WriteDiscountsToLog();
            return false;
        }

        /// <summary>
        /// Write discounts to log.
        /// <para> Method to collects discounts from iikoFront and writes them to the log.</para>
        /// </summary>
        private static void WriteDiscountsToLog()
        {
            // Logs the name and Id of each discount that would pass _discountCorrected, as
            // candidates for the DiscountId setting. The output is a "Discounts:" header followed
            // by one "Name : Id" line per match; with no matches only the header is logged.
            var discounts = PluginContext.Operations.GetDiscountTypes()
                .Where(d => d.IsActive
                            && d.CanApplyManually
                            && d.CanApplySelectively
                            && d.DiscountByFlexibleSum
                            && d.CanApplyByDiscountCard
                            && !d.Deleted
                            && !d.IsAutomatic
                            && !d.CanApplyByCardNumber)
                .ToList();
            
            var logs = "Discounts:";
            foreach (var discount in discounts)
            {
                logs += $"\n{discount.Name} : {discount.Id}";
            }
            LogHandler.InfoLog(logs);
        }

        /// <summary>
        /// Before destroying the iikoFront plugin, unsubscribes from the events.
        /// </summary>
        public void Dispose()
        {
            // Releases the API client, the button registration and every notification subscription
            // added in StartPlugin. It does nothing if startup never reached the _subs assignment.
            _subs?.Dispose();
        }
    }
}
