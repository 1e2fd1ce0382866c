/*
 * Pairs a URL's path segments with its query parameters as lists of strings.
 */
namespace Zalmevan.Common.FlurlClient;

public record UrlSegments(List<string> PathSegments,List<string> QueryParams);
