/* Stand-in for the middleware's Net_Security source file, which is not part of this project. */
const char *ns_server_key =
//NS_SERVER_KEY_START
"";
//NS_SERVER_KEY_END

const char *ns_server_cert =
//NS_SERVER_CERT_START
"";
//NS_SERVER_CERT_END

const char *ns_server_ca =
//NS_SERVER_CA_START
"";
//NS_SERVER_CA_END
