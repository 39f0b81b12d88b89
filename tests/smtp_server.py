# Test SMTP server: aiosmtpd on 127.0.0.1:PORT storing each message in the maildir DIR.
# Given a user and a password it also advertises AUTH without TLS, refuses mail without that
# login, and appends each accepted login to DIR/logins, so a test sees what the client sent.
import sys, threading
from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult

port, maildir, login = int(sys.argv[1]), sys.argv[2], sys.argv[3:5]
options = {}
if login:
    def authenticate(server, session, envelope, mechanism, data):
        ok = [data.login.decode(), data.password.decode()] == login
        if ok:
            with open(maildir + "/logins", "a") as f:
                f.write(mechanism + " " + login[0] + "\n")
        return AuthResult(success=ok, handled=False)
    options = dict(authenticator=authenticate, auth_required=True, auth_require_tls=False)
Controller(Mailbox(maildir), hostname="127.0.0.1", port=port, **options).start()
threading.Event().wait()
