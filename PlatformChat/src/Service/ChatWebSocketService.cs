/*
 * Opens a WebSocket to the chat server for the signed-in user and turns each incoming event into a
 * MessagingCenter message. InitializeConnection or ReinitializeConnection builds a fresh socket
 * and CancellationTokenSource, then ConnectToServerAsync connects with the current bearer token
 * and starts a long-running receive loop. Each received frame is decoded as UTF-8 JSON, split by
 * its Type field, deserialized into a chat, message, notification or participant object, and sent
 * under the matching EventBusMessageType name. Connect failures, WebSocketExceptions and server
 * Close frames are reported as WebSocketConnectionError, carrying a delay in seconds.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PlatformChat.Models.Chat;
using PlatformChat.Models.Chat.Message;
using PlatformChat.Models.Chat.Notification;
using PlatformChat.Models.Chat.Participant;
using PlatformChat.Models.EventBus;
using PlatformChat.Utility;
using Xamarin.Forms;
using PlatformChat.Environments;

namespace PlatformChat.Service
{
    public sealed class ChatWebSocketService
    {
        /// <summary>
        /// Delay sent with a connect failure; socket errors and Close frames send 0 instead.
        /// </summary>
        private const int DefaultDelayInSeconds = 5;
        private const int NoDelay = 0;

        /// <summary>
        /// Read from EnvironmentConfig when the type initializes; the per-user path is appended at
        /// connect time.
        /// </summary>
        private static readonly string WebSocketBaseUrl =
            EnvironmentConfig.ChatWebSocketBaseUrl;

        /// <summary>
        /// Both fields are replaced on each initialize; the receive loop reads the socket field but
        /// checks the token source it was handed.
        /// </summary>
        private ClientWebSocket _chatUserWebSocket;
        private CancellationTokenSource _cts;

        /// <summary>
        /// Returns at once: ConnectToServerAsync is async void, so connecting and receiving carry
        /// on in the background and failures surface only as WebSocketConnectionError messages.
        /// </summary>
        public void InitializeConnection()
        {
            _chatUserWebSocket = new ClientWebSocket();
            _cts = new CancellationTokenSource();
            ConnectToServerAsync(_cts);
        }

        /// <summary>
        /// Cancels the previous token source first, so the old receive loop stops at its next
        /// check, then connects again after the given delay, for example the 5 carried by a
        /// connect-failure message.
        /// </summary>
        public void ReinitializeConnection(int reconnectDelayInSeconds = NoDelay)
        {
            CleanUpResources();
            _chatUserWebSocket = new ClientWebSocket();
            _cts = new CancellationTokenSource();
            ConnectToServerAsync(_cts, reconnectDelayInSeconds);
        }

        /// <summary>
        /// The ?. operators make this do nothing before the first initialize has created a token
        /// source.
        /// </summary>
        public void CleanUpResources()
        {
            _cts?.Cancel();
            _cts?.Dispose();
        }

        private async void ConnectToServerAsync(CancellationTokenSource cts,
            int reconnectDelayInSeconds = NoDelay)
        {
            // The wait runs before the try and takes no token, so cancellation does not shorten
            // it.
            if (reconnectDelayInSeconds > NoDelay) await Task.Delay(TimeSpan.FromSeconds(reconnectDelayInSeconds));
            try
            {
                // Options must be set before ConnectAsync, as ClientWebSocket rejects changes once
                // connecting starts; the token is read here, so a reconnect sends whatever
                // App.AuthService holds at that moment.
                _chatUserWebSocket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                _chatUserWebSocket.Options.SetRequestHeader("Authorization",
                    $"Bearer {App.AuthService.Token}");
                await _chatUserWebSocket.ConnectAsync(new Uri(WebSocketBaseUrl + GenerateWebSocketPath()),
                    cts.Token);
            }
            catch (Exception e)
            {
                // Any connect failure, including a bad URI or cancellation, ends here and reports
                // the error with a 5-second delay instead of starting the receive loop.
                Console.WriteLine($"Exception connecting: {e.Message}");

                MessagingCenter.Send(this, ViewModelMessageNames.WebSocketConnectionError, DefaultDelayInSeconds);
                return;
            }

            // StartNew with an async lambda returns a Task<Task>; awaiting it waits only until the
            // lambda reaches its first await, so the loop then runs on its own, and LongRunning
            // applies to that first stretch.
            await Task.Factory.StartNew(async () =>
            {
                try
                {
                    // Checks the source passed in, not _cts, so cancelling the source of an
                    // earlier connection still stops that connection's loop.
                    while (!cts.IsCancellationRequested)
                    {
                        // A new 81,920-byte (4096 × 20) buffer per message; each ReceiveAsync
                        // fills it from the start.
                        var buffer = new ArraySegment<byte>(new byte[4096 * 20]);
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await _chatUserWebSocket.ReceiveAsync(buffer, cts.Token);
                            // Offset is 0 for this segment, so this copies the first Count bytes
                            // of the frame just received.
                            var msgBytes = buffer.Skip(buffer.Offset).Take(result.Count).ToArray();
                            var serializedMessage = Encoding.UTF8.GetString(msgBytes);
                            try
                            {
                                // Each frame is parsed on its own; a parse failure is logged and
                                // the loop moves on to the next frame.
                                ParseSerializedMessage(serializedMessage);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine($"Invalid message format. {e.StackTrace}");
                            }
                        } while (!result.EndOfMessage);

                        // Checked after the frame loop, so the Close frame's bytes also go through
                        // the parse step first.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // A server Close ends this loop and reports the error with a 0-second
                            // delay.
                            MessagingCenter.Send(this, ViewModelMessageNames.WebSocketConnectionError, NoDelay);
                            return;
                        }
                    }
                }
                catch (WebSocketException webSocketException)
                {
                    // A socket error ends the loop; its code and message are logged and the error
                    // is reported with a 0-second delay.
                    Console.WriteLine($"Exception occured. {webSocketException.WebSocketErrorCode}");
                    Console.WriteLine($"Exception Message. {webSocketException.Message}");
                    MessagingCenter.Send(this, ViewModelMessageNames.WebSocketConnectionError, NoDelay);
                }
            }, cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Two-stage decode: the envelope's Message is itself a JSON string, deserialized according
        /// to Type into the payload class. Exceptions from either stage go up to the receive loop,
        /// which logs them; unknown types are only logged.
        /// </summary>
        private void ParseSerializedMessage(string serializedMessage)
        {
            var eventBusMessage = JsonConvert.DeserializeObject<EventBusMessage>(serializedMessage);
            switch (eventBusMessage.Type)
            {
                case "chat":
                    var newChat = JsonConvert.DeserializeObject<Chat>(eventBusMessage.Message);
                    PublishNewChat(newChat);
                    break;
                case "update_chat":
                    var updatedChat = JsonConvert.DeserializeObject<Chat>(eventBusMessage.Message);
                    PublishUpdatedChat(updatedChat);
                    break;
                case "chat_message":
                    var newChatMessage =
                        JsonConvert.DeserializeObject<ChatMessage>(eventBusMessage.Message);
                    PublishNewChatMessage(newChatMessage);
                    break;
                case "update_chat_message":
                    var updatedChatMessage =
                        JsonConvert.DeserializeObject<ChatMessage>(eventBusMessage.Message);
                    PublishUpdatedChatMessage(updatedChatMessage);
                    break;
                case "update_notification_count":
                    var chatNotification =
                        JsonConvert.DeserializeObject<ChatNotification>(eventBusMessage.Message);
                    PublishUpdateNotificationCount(chatNotification);
                    break;
                case "update_notification_toggle":
                    var chatParticipant =
                        JsonConvert.DeserializeObject<ChatParticipant>(eventBusMessage.Message);
                    PublishUpdatedNotificationToggle(chatParticipant);
                    break;
                default:
                    Console.WriteLine($"Unrecognized EventBus Message Type: {eventBusMessage.Type}");
                    break;
            }
        }

        /// <summary>
        /// Example: ApplicationId 2, TenantId 7 and UserId 42 give "2.7.chat.user.42", appended
        /// directly to the base URL with no separator added.
        /// </summary>
        private string GenerateWebSocketPath()
        {
            return
                $"{App.AuthService.UserInfo.ApplicationId}.{App.AuthService.UserInfo.TenantId}.chat.user.{App.AuthService.UserInfo.UserId}";
        }

        /// <summary>
        /// Each Publish method sends under an EventBusMessageType name with this service as sender,
        /// so subscribers filter by that name and sender type.
        /// </summary>
        private void PublishNewChat(Chat newChat)
        {
            MessagingCenter.Send(this, EventBusMessageType.Chat, newChat);
        }

        private void PublishUpdatedChat(Chat updatedChat)
        {
            MessagingCenter.Send(this, EventBusMessageType.UpdateChat, updatedChat);
        }

        private void PublishNewChatMessage(ChatMessage newChatMessage)
        {
            MessagingCenter.Send(this, EventBusMessageType.ChatMessage, newChatMessage);
        }

        private void PublishUpdatedChatMessage(ChatMessage updatedChatMessage)
        {
            MessagingCenter.Send(this, EventBusMessageType.UpdateChatMessage, updatedChatMessage);
        }

        private void PublishUpdateNotificationCount(ChatNotification chatNotification)
        {
            MessagingCenter.Send(this, EventBusMessageType.UpdateNotificationCount, chatNotification);
        }

        private void PublishUpdatedNotificationToggle(ChatParticipant chatParticipant)
        {
            MessagingCenter.Send(this, EventBusMessageType.UpdateNotificationToggle, chatParticipant);
        }
    }
}
