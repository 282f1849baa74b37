/*
 * Exercises the pause flow: a per-app countdown and its display text, the static
 * temporary-allowance service, time-windowed unlocks by id, and the WebSocket server's origin
 * check and restart behaviour. The server tests start a real listener on a fixed local port, so
 * each one stops the server before it ends to let the next one bind again.
 */
using System;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using SolriTor.Models;
using SolriTor.Services;
using Xunit;

namespace SolriTor.Tests
{
    public class PauseTests
    {
        [Fact]
        public void PauseAppConfig_CountsDownAndShowsTheTimeLeft()
        {
            // Starting from 2, the first Decrement is expected to return true and the second
            // false, so false marks the count reaching its end.
            var config = new PauseAppConfig(IntPtr.Zero, "Notepad", 2);
            Assert.True(config.Decrement());
            Assert.False(config.Decrement());

            // The expected strings pin the display boundaries: 61 shows as rounded-up minutes, 60
            // already reads as under a minute, and 15 is shown in seconds.
            Assert.Equal("2 mins", new PauseAppConfig(IntPtr.Zero, "a", 61).DisplayTime);
            Assert.Equal("<1 min", new PauseAppConfig(IntPtr.Zero, "a", 60).DisplayTime);
            Assert.Equal("15s", new PauseAppConfig(IntPtr.Zero, "a", 15).DisplayTime);
        }

        [Fact]
        public void AppAllowanceService_AllowsAGrantedAppUntilItRunsOut()
        {
            // AppAllowanceService is called on the type, so its state outlives this method; the
            // lookups below expect names to match regardless of case.
            AppAllowanceService.AllowAppTemporarily(IntPtr.Zero, "Notepad", 1, false);

            Assert.True(AppAllowanceService.IsAppAllowed("notepad"));
            Assert.False(AppAllowanceService.IsAppAllowed("Calculator"));

            // A grant of 1 is expected to have lapsed after two and a half seconds.
            Thread.Sleep(2500);
            Assert.False(AppAllowanceService.IsAppAllowed("Notepad"));
        }

        [Fact]
        public void IsIdUnlocked_OnlyInsideTheUnlockWindow()
        {
            var server = new WebSocketServerManager();
            double now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Each entry is a (start, end) pair in Unix seconds; youtube's window contains now,
            // reddit's ended a minute ago, and x.com has no entry, so it is expected to read as
            // locked.
            server.unlocksById["youtube"] = (now - 10, now + 60);
            server.unlocksById["reddit"] = (now - 120, now - 60);

            Assert.True(server.IsIdUnlocked("youtube"));
            Assert.False(server.IsIdUnlocked("reddit"));
            Assert.False(server.IsIdUnlocked("x.com"));
        }

        private static async Task<WebSocketState> ConnectFrom(string sOrigin)
        {
            using var socket = new ClientWebSocket();
            // The server checks the Origin header; the socket is disposed on return, so only the
            // handshake result is observed.
            socket.Options.SetRequestHeader("Origin", sOrigin);
            await socket.ConnectAsync(new Uri("ws://localhost:53412/websocket"), CancellationToken.None);
            return socket.State;
        }

        [Fact]
        public async Task Server_TalksOnlyToTheBlockPage()
        {
            var server = new WebSocketServerManager();
            server.StartServer();
            try
            {
                Assert.Equal(WebSocketState.Open, await ConnectFrom("null"));
                Assert.Equal(WebSocketState.Open, await ConnectFrom("file://"));
                await Assert.ThrowsAsync<WebSocketException>(() => ConnectFrom("https://example.com"));
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion fails, so later server
                // tests can start.
                server.StopServer();
            }
        }

        [Fact]
        public async Task Server_StartsAgainAfterAPortInUseAndAfterAStop()
        {
            var server = new WebSocketServerManager();
            var otherListener = new HttpListener();
            otherListener.Prefixes.Add("http://localhost:53412/");
            // Holding the same prefix first makes the server's first start meet a port in use; the
            // test expects that call not to throw, and the next StartServer after the holder
            // closes to bind.
            otherListener.Start();
            server.StartServer();
            otherListener.Close();

            server.StartServer();
            Assert.Equal(WebSocketState.Open, await ConnectFrom("null"));

            server.StopServer();
            // The pause gives the stopped listener time to release the port before the restart.
            await Task.Delay(500);
            server.StartServer();
            Assert.Equal(WebSocketState.Open, await ConnectFrom("null"));
            server.StopServer();
        }

        [Fact]
        public void OptionLabels()
        {
            // 99999, and 999 for open goals, are sentinel values with fixed labels; other times
            // read in minutes when whole and in seconds otherwise, with singular and plural forms.
            Assert.Equal("Custom...", new TimeOption { Seconds = 99999 }.Label);
            Assert.Equal("2 minutes", new TimeOption { Seconds = 120 }.Label);
            Assert.Equal("1 minute", new TimeOption { Seconds = 60 }.Label);
            Assert.Equal("90 seconds", new TimeOption { Seconds = 90 }.Label);
            Assert.Equal("Custom...", new OpenGoalOption { Value = 99999 }.Label);
            Assert.Equal("Staying aware.", new OpenGoalOption { Value = 999 }.Label);
            Assert.Equal("1 open", new OpenGoalOption { Value = 1 }.Label);
            Assert.Equal("5 opens", new OpenGoalOption { Value = 5 }.Label);
        }
    }
}
