/*
 * Stand-in for an EV charger, not a real charge point: it connects to the given ws:// URL
 * offering ocpp1.6, prints every frame it receives, answers every Call with a CallResult
 * {"status":"Accepted"}, and sends each typed line as a frame.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

if (args.Length < 1) { Console.WriteLine("usage: ChargePoint ws://host:port/ocpp/CP01"); return 1; }

using ClientWebSocket socket = new ClientWebSocket();
socket.Options.AddSubProtocol("ocpp1.6");
await socket.ConnectAsync(new Uri(args[0]), CancellationToken.None);
Console.WriteLine($"connected {args[0]} ({socket.SubProtocol})");

Task receiving = Task.Run(async () => {
    byte[] buffer = new byte[8192];
    while (socket.State == WebSocketState.Open) {
        MemoryStream message = new MemoryStream();
        WebSocketReceiveResult result;
        do {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        if (result.MessageType == WebSocketMessageType.Close) { Console.WriteLine("closed by the central system"); return; }
        string text = Encoding.UTF8.GetString(message.ToArray());
        Console.WriteLine("<< " + text);
        using JsonDocument frame = JsonDocument.Parse(text);
        if (frame.RootElement[0].GetInt32() != 2) { continue; }
        string answer = "[3," + JsonSerializer.Serialize(frame.RootElement[1].GetString()) + ",{\"status\":\"Accepted\"}]";
        await send(answer);
    }
});

string line;
while ((line = Console.ReadLine()) != null && socket.State == WebSocketState.Open) {
    if (line.Trim().Length > 0) { await send(line.Trim()); }
}
await receiving;
return 0;

async Task send(string text) {
    Console.WriteLine(">> " + text);
    await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
}
