/*
 * Resource mailbox kind; NotSpecified is -1, so the default 0 is Room.
 */
using System.Text.Json.Serialization;

namespace Zalmevan.Office365.Exchange.Data;

public enum ExchangeResourceType
{
    NotSpecified= -1,
    Room = 0,
    Equipment = 1
}
