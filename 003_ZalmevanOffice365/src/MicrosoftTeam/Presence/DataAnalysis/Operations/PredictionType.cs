namespace Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.Operations
{
    public enum PredictionType
    {
        shift, //For now, we are predicting only teams shift. Moving forward, we may have more functionality like response time, online time etc.
        Shift,
    }
}
