user_pref("network.proxy.type", 1);
user_pref("network.proxy.http", "@@Default_Host@@");
user_pref("network.proxy.http_port", @@Default_Port@@);
user_pref("network.proxy.ssl", "@@Default_Host@@");
user_pref("network.proxy.ssl_port", @@Default_Port@@);
user_pref("network.proxy.no_proxies_on", "");
user_pref("network.proxy.allow_hijacking_localhost", true);
