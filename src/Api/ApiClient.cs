/*
 * Wraps the Logus HTTP API for the plugin. Constructing an instance sets up one shared static
 * HttpClient and restores a saved token from plugin custom data. The public calls go through
 * SendRequest into Request. Request builds the URL, logs with credentials and tokens masked, and
 * maps 404 and 400 to null. On 401 it signs in again, stores the new token through UpdateHeader,
 * pings, and repeats the original call. SendRequest turns errors into a front error message, plus
 * a popup and a WebException for three recognised cases; other errors yield null. The static
 * methods use the shared client, so an instance must be constructed first.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using Get.Front.Logus.DTOs;
using Get.Front.Logus.Handlers;
using Get.Front.Logus.Properties;

namespace Get.Front.Logus.Api
{
    /// <summary>
    /// Класс взаимодействия с АПИ сервера. Создает подключение к серверу, отправляет запросы на сервер и обрабатывает ответы.
    /// </summary>
    public class ApiClient : IDisposable
    {
        private const string _source = "[ApiClient]";
        private const string _get = "GET";
        private const string _post = "POST";

        private const string _authHeaderName = "Authorization";
        private const string _customDataApiName = "LogusApi";

        /// <summary>
        /// Applies to every request on the shared client; a call that runs past 45 seconds fails
        /// with an exception that SendRequest catches.
        /// </summary>
        private static readonly TimeSpan TimeOut = TimeSpan.FromSeconds(45);

        /// <summary>
        /// Shared by all instances and static calls; it is replaced after each re-authorization and
        /// persisted by UpdateHeader.
        /// </summary>
        private static AuthorizationData _authData;

        /// <summary>
        /// Static, so each new ApiClient replaces the client used by every static method and by
        /// earlier instances.
        /// </summary>
        private static HttpClient _httpClient;

        public ApiClient()
        {
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(Settings.Default.Url),
                Timeout = TimeOut
            };

            // Reuses a token saved under the LogusApi custom data key; when none is stored,
            // requests go out without the header until a 401 triggers Authorization.
            _authData = GetHeader();
            if (String.IsNullOrEmpty(_authData?.Token))
                return;

            _httpClient.DefaultRequestHeaders.Add(_authHeaderName, _authData.Token);
        }

        /// <summary>
        /// Является ли запрос запросом авторизации (содержит учетные данные).
        /// </summary>
        /// <param name="uri">URI-адрес ресурса (метода)</param>
        private static bool IsAuthorizationRequest(string uri)
        {
            // Matches the sign-in path, whose query string carries the login and password. Request
            // uses this to keep them out of logs and to skip re-authorizing when its own sign-in
            // is refused.
            return uri != null && uri.StartsWith("api/Account?", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Формирование и отправка запроса на сервер.
        /// </summary>
        /// <param name="method">HTTP-метод</param>
        /// <param name="uri">URI-адрес ресурса (метода)</param>
        /// <param name="data">Данные для отправки на сервер</param>
        private static async Task<string> Request(string method, string uri, object data = null)
        {
            // Plain string concatenation, so uri is appended directly after the base address's
            // absolute form; the relative paths used here have no leading slash.
            var fullUri = $"{_httpClient.BaseAddress.AbsoluteUri}{uri}";
            // A null data serializes to the JSON text null; the content is only sent for POST.
            var jsonData = JsonConvert.SerializeObject(data);
            var content = new StringContent(jsonData, Encoding.UTF8, "application/json");
            var isAuthorization = IsAuthorizationRequest(uri);
            
            // For sign-in requests only the path without its query is logged, which hides the
            // credentials.
            LogHandler.InfoLog($"{_source} - Request [{method}]: {(isAuthorization ? $"{_httpClient.BaseAddress.AbsoluteUri}api/Account" : fullUri)}");
            if(method != _get)
                LogHandler.FullInfoLog($"{_source} - Request body: {jsonData}");

            HttpResponseMessage response;
            if (method == _post)
                response = await _httpClient.PostAsync(fullUri, content);
            else if (method == _get)
                response = await _httpClient.GetAsync(fullUri);
            else
                throw new Exception($"{_source} - API method not found. Uri: {uri}, method: {method}");

            var responseValue = response.Content.ReadAsStringAsync().Result;
            // Sign-in responses hold the token, so they are logged as ***.
            LogHandler.FullInfoLog($"{_source} - Response: {(isAuthorization ? "***" : responseValue)}");

            // Callers treat null as nothing found, so these two statuses never reach the exception
            // paths below.
            if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.BadRequest)
                return null;

            // Обработка статуса Unauthorized. Перезапрос на авторизацию, если токен устарел (dev).
            if (response.StatusCode == HttpStatusCode.Unauthorized || responseValue.Contains("Имя пользователя не предоставлено"))
            {
                // A refused sign-in gives null, as a wrong login does, instead of signing in again.
                if (isAuthorization)
                    return null;
                // If sign-in returns null, the thrown message contains Error 500, which
                // SendRequest turns into a login popup. On success, the new token replaces the
                // header and is saved, and the original request is sent again with the same
                // method, uri and data.
                _authData = await Authorization();
                if (_authData == null)
                    throw new Exception("Error 500. Authorization failed. Check the login and password for the Logus server in the configuration file.");
                UpdateHeader(_authData);
                if (await AuthorizationPing())
                    return await Request(method, uri, data);
                else
                    throw new Exception("Authorization failed, check your internet connection and try again.");
            }

            // SendRequest matches the Error 406 text to show its try-later popup.
            if (response.StatusCode == HttpStatusCode.NotAcceptable)
                throw new Exception("Error 406. The server is not responding. Please try adding the card later.");

            if (!response.IsSuccessStatusCode)
                throw new Exception($"Status code: {response.StatusCode} Response: {response.Content}");

            LogHandler.InfoLog($"{_source} - Response status code: {response.StatusCode}");
            return responseValue;
        }

        /// <summary>
        /// Отправка запроса на сервер с обработкой статусов.
        /// </summary>
        /// <param name="method">HTTP-метод</param>
        /// <param name="uri">URI-адрес ресурса (метода)</param>
        /// <param name="data">Данные для отправки на сервер</param>
        private static async Task<string> SendRequest(string method, string uri, IViewManager vm, object data = null)
        {
            try
            {
                // Request throws for failed sign-in, 406, other non-success codes and network
                // errors; all of these are caught here.
                return await Request(method, uri, data);
            }
            catch (Exception e)
            {
                PluginContext.Operations.AddErrorMessage("Произошла ошибка при отправке запроса.", LogusPlugin.Sender);
                // Logs the inner exception when there is one, and the full exception in the
                // detailed log.
                LogHandler.ErrorLog(_source, e.InnerException ?? e);
                LogHandler.FullErrorLog(_source, e);
                
                // The three checks below match on message text from Request or from the socket
                // layer. Each shows a popup and throws a bare WebException to the caller; any
                // other error falls through to return null.
                if (e.Message.Contains("Error 406"))
                {
                    vm.ShowOkPopup(LogusPlugin.Sender, "Сервер не отвечает. Попробуйте провести добавление карты позже.");
                    throw new WebException();
                }
                if (e.Message.Contains("Error 500"))
                {
                    vm.ShowOkPopup(
                        LogusPlugin.Sender,
                        "Не удалось провести авторизацию. Проверьте логин и пароль от сервера Logus в конфигурационном файле.");
                    throw new WebException();
                }
                // Here the SocketException sits two levels down, and the case is recognised only
                // by the wording of its message.
                if (e.InnerException?.InnerException is System.Net.Sockets.SocketException sockEx &&
                    sockEx.Message.Contains("Сделана попытка выполнить операцию на сокете для недоступного хоста"))
                {
                    vm.ShowOkPopup(LogusPlugin.Sender, "Сервер недоступен. Проверьте подключение к интернету");
                    throw new WebException();
                }
            }

            // Reached only after an unrecognised exception, so callers get the same null as for
            // 404 or 400.
            return null;
        }

        /// <summary>
        /// Отправка запроса на сервер для получения информации карты.
        /// </summary>
        /// <param name="cardNumber">Номер карты</param>
        public async Task<Guest> GetFolio(string cardNumber, IViewManager vm)
        {
            // Only the key card search area is enabled, so cardNumber is looked up as a key card.
            var uri = $"api/Post/Search?request.query={cardNumber}&request.area.folioNo=false&request.area.roomNo=false&request.area.keyCard=true&request.area.loyaltyCard=false";
            var response = await SendRequest(_get, uri, vm);
            // A null or empty response, from 404, 400 or an unrecognised error, gives null instead
            // of a Guest.
            return String.IsNullOrEmpty(response) ? null : JsonConvert.DeserializeObject<Guest>(response);
        }
        
        /// <summary>
        /// Отправка запроса на сервер для получения информации о бронировании гостя.
        /// </summary>
        /// <param name="folioNo">Номер фолио гостя</param>
        public async Task<Reservation> GetGuestReservation(string folioNo, IViewManager vm)
        {
            string uri = $"api/Reservation/{folioNo}";
            string response = await SendRequest(_get, uri, vm);
            return String.IsNullOrEmpty(response) ? null : JsonConvert.DeserializeObject<Reservation>(response);
        }

        /// <summary>
        /// Авторизация плагина на сервере.
        /// </summary>
        public static async Task<AuthorizationData> Authorization()
        {
            // Credentials are escaped for the query string; missing settings become empty strings.
            var uri = $"api/Account?userName={Uri.EscapeDataString(Settings.Default.ApiLogin ?? String.Empty)}&password={Uri.EscapeDataString(Settings.Default.ApiPassword ?? String.Empty)}";
            // Calls Request directly, so errors are not caught here and go to the caller, which
            // inside Request is the 401 branch.
            var response = await Request(_get, uri);
            return String.IsNullOrEmpty(response) ? null : JsonConvert.DeserializeObject<AuthorizationData>(response);
        }

        /// <summary>
        /// Отправка запроса на сервер о существующей авторизации.
        /// </summary>
        public static async Task<bool> AuthorizationPing()
        {
            // The 401 branch retries only when this returns true, which happens when the ping body
            // is empty or Request gives null for 404 or 400.
            var resp = await Request(_get, "api/Account/PingAuth");
            return String.IsNullOrEmpty(resp);
        }

        /// <summary>
        /// Получить заголовок с токенами авторизации.
        /// </summary>
        public static AuthorizationData GetHeader()
        {
            // This is the same key that UpdateHeader writes and CustomDataDb.Clear removes.
            var json = PluginContext.Operations.TryGetCustomData(_customDataApiName);
            if (String.IsNullOrEmpty(json))
                return null;
            return JsonConvert.DeserializeObject<AuthorizationData>(json);
        }

        /// <summary>
        /// Обновить заголовок и данные авторизации в кастомдате.
        /// </summary>
        public static void UpdateHeader(AuthorizationData newAuthorizationData)
        {
            _authData = newAuthorizationData;
            // Removes the previous token first because Add does not replace an existing header
            // value.
            _httpClient.DefaultRequestHeaders.Remove(_authHeaderName);
            _httpClient.DefaultRequestHeaders.Add(_authHeaderName, _authData.Token);
            
            // Persisting the token lets a later ApiClient constructor start with it.
            PluginContext.Operations.AddOrUpdateCustomData(_customDataApiName, JsonConvert.SerializeObject(_authData));
        }
        
        /// <summary>
        /// Освобождение памяти HttpClient.
        /// </summary>
        public void Dispose()
        {
            // Disposes the shared static client, which every static method also uses.
            _httpClient?.Dispose();
        }
    }
}
