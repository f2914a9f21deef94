/*
 * Checks the Screen lifecycle with a subclass that counts its hooks: Start runs OnInitialize once,
 * and each Activate runs OnActivate, even after a Deactivate.
 */
using Torbeno.Mobile;
using Xunit;

namespace TorbenoMobile.Tests
{
    [Collection(MvxStartTests.Collection)]
    public class ScreenTests
    {
        private class CountingScreen : Screen
        {
            /// <summary>
            /// Public counters let the test read how often each hook ran.
            /// </summary>
            public int Initialized, Activated;
            protected override void OnInitialize() { Initialized++; }
            protected override void OnActivate() { Activated++; }
        }

        [Fact]
        public void StartInitializesOnceAndEveryActivationActivates()
        {
            var screen = new CountingScreen();

            screen.Start();
            screen.Activate();
            screen.Deactivate();
            screen.Activate();

            Assert.Equal(1, screen.Initialized);
            Assert.Equal(2, screen.Activated);
            Assert.True(screen.IsActive);
        }
    }
}
