using HelloShieldApp;

namespace HelloShieldApp.Tests;

public class AppTests
{
    [Fact]
    public void StartShowsTheOfflinePageWhenThePortalIsDown()
    {
        using var app = new App();
        App.Until(() => app.Web.Text.Contains("Cannot reach the helloShield portal"));
        Assert.Equal(App.Portal + "app/?shell=windows", app.Pages[0]);
        Assert.Equal("helloShield", app.Form.Text);
    }
}
