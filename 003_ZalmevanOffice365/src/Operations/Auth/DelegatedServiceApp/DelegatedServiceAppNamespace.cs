// Callers across 003 name the enums of this folder as DelegatedServiceApp.Module and DelegatedServiceApp.AuthScope
// from namespaces where Zalmevan.Office365.Operations.Auth.DelegatedServiceApp is not in scope; this alias makes
// that call form resolve to the namespace in every file.
global using DelegatedServiceApp = Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
