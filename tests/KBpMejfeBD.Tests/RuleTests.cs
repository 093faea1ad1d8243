/*
 * Checks what the bridge does when the service fails or loses the session. ReconnectTests restarts
 * the host between calls and expects the bridge to replay the last connection and login before
 * retrying. ErrorTests expects faults and lost sessions to reach the caller as COMException. Each
 * class uses its own port, so it does not collide with the other test classes.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace KBpMejfeBD.Tests
{
    /// <summary>A lost session is rebuilt with the last connection and login, then retried.</summary>
    public class ReconnectTests : BridgeTest
    {
        public ReconnectTests() : base(8742)
        {
        }

        private void Restart()
        {
            Host.Close();
            Host = KBpMejfeWCF.KBpMejfeWCF.Open(Port);
        }

        [Fact]
        public void Retrying_calls_succeed_on_a_new_session()
        {
            Login();
            AddRows("RECONNECT", new object[] { 1, "a" }, new object[] { 2, "b" });
            object dataOut;
            string error;
            // Under Mono the first call on a lost session raises TimeoutException, so the calls
            // that retry on a timeout too are the ones that reconnect here.
            Action[] calls =
            {
                () => Assert.Equal(2, Records("RECONNECT").Length),
                () => AddRows("RECONNECT", new object[] { 3, "c" }),
                () => Assert.Equal(0, Bridge.EjecutarSQL(new object[] { "SELECT * FROM RECONNECT" }, out dataOut, out error)),
            };
            // Restarting before each call makes every call start on a lost session.
            foreach (Action call in calls)
            {
                Restart();
                call();
            }
        }

        [Fact]
        public void A_rejected_login_is_thrown_on_replay()
        {
            object dataOut;
            string error;
            // This login is rejected. Replaying it after the restart is expected to throw
            // COMException with the same error text the rejected login returned.
            Assert.Equal(1, Login("ana", "", out dataOut, out error));
            Restart();
            COMException exception = Assert.Throws<COMException>(() => Records("RMT"));
            Assert.Equal(error, exception.Message);
        }
    }

    /// <summary>Faults and lost sessions reach the caller as COMException.</summary>
    public class ErrorTests : BridgeTest
    {
        public ErrorTests() : base(8743)
        {
            Login();
        }

        [Fact]
        public void A_fault_reaches_the_caller_with_its_text()
        {
            COMException exception = Assert.Throws<COMException>(() => Records("NO_SUCH_PROVIDER"));
            Assert.Equal("Unknown provider NO_SUCH_PROVIDER", exception.Message);
        }

        [Fact]
        public void A_lost_session_without_retry_is_reported()
        {
            // The host is closed and not reopened, so the call cannot recover. The message is
            // expected to start with a .NET type name and end with the fixed text below.
            Host.Close();
            object dataOut;
            COMException exception = Assert.Throws<COMException>(() => Bridge.Generic(new object[] { 1 }, out dataOut));
            Assert.StartsWith("System.", exception.Message);
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", exception.Message);
            Bridge.Dispose();
            Assert.Throws<COMException>(() => Bridge.Generic(new object[] { 1 }, out dataOut));
        }

        [Fact]
        public void A_lost_session_makes_ProgramLogin_return_0_with_the_error()
        {
            Host.Close();
            object dataOut;
            string error;
            // On a lost session ProgramLogin is expected to return 0 and carry the failure only in
            // the error text.
            Assert.Equal(0, Login("ana", "secret", out dataOut, out error));
            Assert.NotEmpty(error);
        }
    }
}
