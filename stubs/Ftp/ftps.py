#!/usr/bin/python3
# Replacement for the backup FTP server: Debian's pyftpdlib with explicit TLS (FTPS) on 127.0.0.1:21, one
# user whose folder is writable. Arguments: folder, user, password, PEM file with the certificate and its key.
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

folder, user, password, certfile = sys.argv[1:5]
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, folder, perm="elradfmwMT")
handler = TLS_FTPHandler
handler.authorizer = authorizer
handler.certfile = certfile
handler.tls_control_required = True
handler.tls_data_required = True
FTPServer(("127.0.0.1", 21), handler).serve_forever()
