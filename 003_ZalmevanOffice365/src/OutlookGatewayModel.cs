/// <summary>
/// Plain data holders: a header name and value, and an extended property's id and value.
/// </summary>
public class InternetMessageHeader
{
    public string name { get; set; }
    public string value { get; set; }
}

public class SingleValueExtendedProperties
{
    public string id { get; set; }
    public string value { get; set; }
}
