/*
 * Tests the coupled-tank script on the stub engine. One test drives its TCP server end to end; the
 * others check the model switch, the drawing done by Update, the voltage clamp and the noise. Each
 * test builds the scene with Player.BuildScene or creates a CoupledTank directly, then reaches the
 * private engine hooks through Player.Call. The server and ThreadTanques run on their own threads,
 * so the helpers poll shared fields with WaitFor, and Send pairs each request with a single read
 * of its reply.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

public class CoupledTankTests
{
    [Fact]
    public void ServerDrivesTheTanksAndResetsWhenTheClientCloses()
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        // Synchronized, because other threads may write to the console while this thread reads the
        // log.
        Console.SetOut(TextWriter.Synchronized(log));
        // A locale that writes decimals with a comma: the protocol still reads and writes dots.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("pt-BR");
        try
        {
            CoupledTank tanque = Player.BuildScene();
            Player.Call(tanque, "Start");
            Assert.Equal("Esperando...", tanque.status.text);
            Assert.StartsWith("IP: ", tanque.ip.text);
            Assert.True(IPAddress.TryParse(tanque.ip.text.Substring(4), out _));

            TcpClient client = null;
            WaitFor(() =>
            {
                // The listener may not be open yet just after Start, so the connection is retried
                // until it succeeds.
                try { client = new TcpClient("127.0.0.1", 20081); return true; }
                catch (SocketException) { return false; }
            });
            // With this timeout, a reply that never comes fails the read after five seconds
            // instead of hanging the test.
            client.ReceiveTimeout = 5000;
            NetworkStream stream = client.GetStream();

            // The request asks for 7.5 V, but the label below shows 4 V.
            Assert.Equal("ACK\n", Send(stream, "WRITE 0 7.5"));
            Player.Call(tanque, "Update");
            Assert.Equal("Tensão: 4 V", tanque.tensao.text);
            Assert.Equal("Conectado!", tanque.status.text);

            // Lets the model thread run at that voltage before the levels are read.
            Thread.Sleep(1000);
            AssertLevel(stream, "READ 0", () => tanque.l1);
            // No reply is read for a WRITE with no arguments. The logged exception and the working
            // READ 1 after it show that the server outlives a malformed message.
            Write(stream, "WRITE");
            AssertLevel(stream, "READ 1", () => tanque.l2);
            Assert.Contains("ArgumentOutOfRangeException", log.ToString());
            // Reading 2.5 back into volts shows that the number is parsed with a dot despite the
            // pt-BR locale.
            Assert.Equal("ACK\n", Send(stream, "WRITE 0 2.5"));
            Assert.Equal(2.5, tanque.volts);

            client.Close();
            // The server goes back to waiting and zeroes the levels and voltage on its own thread,
            // so the test polls for it.
            WaitFor(() => tanque.status_conn == "Esperando...");
            Assert.Equal(new[] { 0.0, 0.0, 0.0 }, new[] { tanque.l1, tanque.l2, tanque.volts });
            Player.Call(tanque, "Update");
            Assert.Equal("Esperando...", tanque.status.text);
            Assert.Equal("Tensão: 0 V", tanque.tensao.text);

            // After OnDestroy, the port refuses connections.
            Player.Call(tanque, "OnDestroy");
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 20081));
        }
        finally
        {
            Console.SetOut(console);
            // Null returns new threads to the system culture, so the other tests run unaffected.
            CultureInfo.DefaultThreadCurrentCulture = null;
        }
    }

    [Fact]
    public void ToggleChoosesTheModelThatStepsTheLevels()
    {
        CoupledTank tanque = Player.BuildScene();
        // Both models' constants are set up before Update picks one from the toggle.
        tanque.setupTanques();
        tanque.setupTanquesMod();

        Player.Call(tanque, "Update");
        Assert.False(tanque.mode);
        (double l1, double l2) = FirstStep(tanque);
        // With the toggle off, the first step must match g and h to 12 places: l1 uses only
        // prev_l1 and h[0], and l2 uses both levels and h[1].
        Assert.Equal(tanque.g[0, 0] * 5 + tanque.h[0] * 3, l1, 12);
        Assert.Equal(tanque.g[1, 0] * 5 + tanque.g[1, 1] * 2 + tanque.h[1] * 3, l2, 12);

        tanque.toggleRNA.isOn = true;
        Player.Call(tanque, "Update");
        Assert.True(tanque.mode);
        (l1, l2) = FirstStep(tanque);
        // With the toggle on, the same step uses fixed coefficients instead of g and h.
        Assert.Equal(0.99345802 * 5 + 0.0295461175 * 3, l1, 12);
        Assert.Equal(0.00652054 * 5 + 0.99345802 * 2 + 0.0000968565708 * 3, l2, 12);
    }

    [Fact]
    public void UpdateDrawsLevelsAndRaisesTheOverflowWarning()
    {
        CoupledTank tanque = Player.BuildScene();
        Color red = new Color(255, 0, 0);
        Color white = new Color(255, 255, 255);

        // Levels of 31.1 and 40 are both drawn as 31 cm at scale 3.1, with red lights and a star
        // after each tank's name.
        tanque.l1 = 31.1;
        tanque.l2 = 40;
        Player.Call(tanque, "Update");
        Assert.Equal(new[] { "31 cm", "31 cm" }, new[] { tanque.label_l1.text, tanque.label_l2.text });
        Assert.Equal(new[] { 3.1f, 3.1f }, new[] { tanque.tank1.transform.localScale.y, tanque.tank2.transform.localScale.y });
        Assert.Equal(new[] { red, red }, new[] { tanque.light_l1.color, tanque.light_l2.color });
        Assert.Equal(new[] { "Tanque 1: *", "Tanque 2: *" }, new[] { tanque.tanque_1.text, tanque.tanque_2.text });
        Assert.Equal(-3.3f, tanque.water1to2.transform.localScale.y);

        // Levels in range turn the lights back to white, drop the stars and draw no stream; 25 cm
        // gives a scale of 2.5.
        tanque.l1 = 0;
        tanque.l2 = 25;
        Player.Call(tanque, "Update");
        Assert.Equal(new[] { "0 cm", "25 cm" }, new[] { tanque.label_l1.text, tanque.label_l2.text });
        Assert.Equal(new[] { 0f, 2.5f }, new[] { tanque.tank1.transform.localScale.y, tanque.tank2.transform.localScale.y });
        Assert.Equal(new[] { white, white }, new[] { tanque.light_l1.color, tanque.light_l2.color });
        Assert.Equal(new[] { "Tanque 1:", "Tanque 2:" }, new[] { tanque.tanque_1.text, tanque.tanque_2.text });
        Assert.Equal(0f, tanque.water1to2.transform.localScale.y);
    }

    [Fact]
    public void LimitVoltageHoldsTheLowSideAndPassesValuesBetween()
    {
        CoupledTank tanque = new CoupledTank();
        // -7.5 is held at -4, while 2.5 passes unchanged.
        Assert.Equal(-4, tanque.LimitVoltage(-7.5));
        Assert.Equal(2.5, tanque.LimitVoltage(2.5));
    }

    [Fact]
    public void RuidoDrawsFreshNoiseBetweenMinus4HundredthsAndZero()
    {
        CoupledTank tanque = new CoupledTank();
        double first = tanque.Ruido();
        double second = tanque.Ruido();
        // Two different draws show that the noise is fresh on each call; both must lie in [-0.04,
        // 0).
        Assert.NotEqual(first, second);
        Assert.All(new[] { first, second }, noise => Assert.True(noise >= -0.04 && noise < 0));
    }

    // Runs ThreadTanques from prev_l1 = 5 and prev_l2 = 2 at 1 V, and returns the levels of its
    // first step (read before the loop ends and clears them).
    static (double, double) FirstStep(CoupledTank tanque)
    {
        tanque.prev_l1 = 5;
        tanque.prev_l2 = 2;
        tanque.volts = 1;
        tanque.run = true;
        Thread thread = new Thread(tanque.ThreadTanques);
        thread.Start();
        // A nonzero l2 marks that the first step has run.
        WaitFor(() => tanque.l2 != 0);
        (double, double) levels = (tanque.l1, tanque.l2);
        tanque.run = false;
        thread.Join();
        return levels;
    }

    // The answer lies between the level before and after the request, over 6.25, less the noise.
    static void AssertLevel(NetworkStream stream, string request, Func<double> level)
    {
        // The model thread keeps moving the level, so reading it on both sides of the request
        // brackets the answer.
        double before = level() / 6.25;
        string answer = Send(stream, request);
        Assert.EndsWith("\n", answer);
        Assert.InRange(double.Parse(answer, CultureInfo.InvariantCulture), before - 0.04, level() / 6.25);
    }

    // Pauses first, so that two sends don't arrive as one message.
    static void Write(NetworkStream stream, string message)
    {
        Thread.Sleep(200);
        byte[] bytes = Encoding.ASCII.GetBytes(message);
        stream.Write(bytes, 0, bytes.Length);
    }

    static string Send(NetworkStream stream, string message)
    {
        Write(stream, message);
        byte[] answer = new byte[1024];
        // A single Read takes whatever has arrived, up to 1024 bytes, so each reply must come in
        // one piece.
        return Encoding.ASCII.GetString(answer, 0, stream.Read(answer, 0, answer.Length));
    }

    static void WaitFor(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            // Fails the test after ten seconds and checks again every 10 ms until then.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
            Thread.Sleep(10);
        }
    }
}
