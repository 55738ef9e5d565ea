/*
 * Runs the example program end to end: each test starts Example.dll processes through the nested
 * Game helper, writes semicolon-separated commands to them as lines and checks what they print.
 * Expect takes lines off a per-process queue, so each call sees only output after what earlier
 * calls consumed. The tests therefore read up to the door B line before sending more.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using Xunit;
using Xunit.Sdk;

/// <summary>
/// Each job through the example, run as the game would run it: a process per side, fed commands.
/// </summary>
public class JobTests {
 /// <summary>
 /// Five uses 0.2 s apart. The tests expect the first to leave hp=80 and the last hp=0, which is 20
 /// per hit from 100.
 /// </summary>
 const string Swings = "use;wait 0.2;use;wait 0.2;use;wait 0.2;use;wait 0.2;use;wait 0.2;";
 [Fact]
 public void ShovelBreaksDoorAndTwin() {
  using (Game host = new Game("host", 7811)) {
   host.Send(Swings + "show"); string broken = host.Expect("door B");
   // Splitting on the text gives one more piece than there are occurrences, so this asserts
   // exactly five door-state updates.
   Assert.Equal(5, broken.Split("Door state applied").Length - 1); Assert.Contains("hp=80 ", broken); Assert.Contains("hp=0 ", broken);
   Assert.Contains("door A locked=False open=True", broken); Assert.Contains("door B locked=False open=True", broken);
   // Once hp is 0, another swing applies no state, and the key gets the broken-lock tip instead of
   // locking the door.
   host.Send("use;wait 0.2;hold key;use;show"); string after = host.Expect("door B");
   Assert.DoesNotContain("Door state applied", after); Assert.Contains("门锁已损坏，无法上锁", after); Assert.Contains("door A locked=False", after);
  }
 }
 [Fact]
 public void KeyLocksAClosedDoorAndUnlocksIt() {
  using (Game host = new Game("host", 7812)) {
   host.Send("open;hold key;use;show"); string open = host.Expect("door B");
   Assert.Contains("请先关门再上锁", open); Assert.Contains("door A locked=False open=True", open);
   // The 0.4 s wait outlasts the key's repeat time, while the second use 0.2 s later falls inside
   // it, so only one Key use line appears. After that, neither open nor enemy may open the locked
   // door.
   host.Send("open;wait 0.4;use;wait 0.2;use;open;enemy;show"); string locked = host.Expect("door B");
   Assert.Contains("门已上锁", locked); Assert.Contains("consume key", locked); Assert.Equal(1, locked.Split("Key use").Length - 1); Assert.Contains("door A locked=True open=False", locked);
   host.Send("wait 0.4;hold key;use;wait 0.2;show"); string unlocked = host.Expect("door B");
   Assert.Contains("Key request: UNLOCK", unlocked); Assert.Contains("consume key", unlocked); Assert.Contains("door A locked=False open=False", unlocked);
  }
 }
 [Fact]
 public void ClientsStayInStep() {
  using (Game host = new Game("host", 7813)) using (Game client = new Game("client", 7813)) {
   client.Send("hold key;use;wait 0.2;show"); string locked = client.Expect("door B");
   Assert.Contains("门已上锁", locked); Assert.Contains("consume key", locked); Assert.Contains("door A locked=True", locked);
   host.Send("show"); host.Expect("door A locked=True");
   host.Send(Swings); host.Expect("hp=0 "); client.Expect("hp=0 ");
   client.Send("show"); string broken = client.Expect("door B");
   Assert.Contains("door A locked=False open=True", broken); Assert.Contains("door B locked=False open=True", broken);
  }
 }
 [Fact]
 public void NewRoundLetsABrokenDoorBeLocked() {
  using (Game host = new Game("host", 7814)) {
   // leave and land start a new round. The door keeps hp=0, yet the key can lock it again.
   host.Send(Swings + "leave;land;hold key;use;wait 0.2;show"); string round = host.Expect("door B");
   Assert.Contains("hp=0 ", round); Assert.Contains("门已上锁", round); Assert.Contains("door A locked=True", round);
  }
 }
 sealed class Game : IDisposable {
  readonly Process process; readonly BlockingCollection<string> lines = new BlockingCollection<string>();
  internal Game(string role, int port) {
   process = Process.Start(new ProcessStartInfo("dotnet", "Example.dll " + role + " " + port) { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory });
   // Output arrives on a reader thread. A null Data marks the end of the stream and is not queued.
   process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); }; process.BeginOutputReadLine();
  }
  internal void Send(string commands) { process.StandardInput.WriteLine(commands.Replace(';', '\n')); process.StandardInput.Flush(); }
  /// <summary>
  /// The lines read up to the first that holds the text.
  /// </summary>
  internal string Expect(string text) { string seen = "", line; while (lines.TryTake(out line, 20000)) { seen += line + "\n"; if (line.Contains(text)) return seen; } throw new XunitException("No \"" + text + "\" in:\n" + seen); }
  /// <summary>
  /// Closing standard input ends the command stream. A process still running after 10 s is killed.
  /// </summary>
  public void Dispose() { process.StandardInput.Close(); if (!process.WaitForExit(10000)) process.Kill(); }
 }
}
