// Starts the chat service stand-in: dotnet run --project stubs/ChatService --urls http://127.0.0.1:PORT
// The app's CHAT_SERVICE_URL is then http://127.0.0.1:PORT/chat-service
ChatService.ChatServiceApp service = new ChatService.ChatServiceApp(args);
service.App.Run();
