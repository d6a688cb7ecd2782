using System;
using teldefen;
using Xunit;

namespace Labrador.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void PasswordRoundTrip()
        {
            var s = new LabradorSettings();
            s.setPassword("secret");
            Assert.NotEqual("secret", s.password);
            Assert.Equal("secret", s.getPassword());
        }
    }
}
