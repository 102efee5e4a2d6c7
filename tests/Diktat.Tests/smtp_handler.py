"""aiosmtpd handler for the tests: prints each mail as one JSON line (recipients, subject, body, decoded)
and refuses recipients whose address starts with "unbekannt@"."""
import email
import email.policy
import json


class Handler:
    async def handle_RCPT(self, server, session, envelope, address, rcpt_options):
        if address.startswith("unbekannt@"):
            return "550 5.1.1 unknown recipient"
        envelope.rcpt_tos.append(address)
        return "250 OK"

    async def handle_DATA(self, server, session, envelope):
        msg = email.message_from_bytes(envelope.content, policy=email.policy.default)
        print(json.dumps({"to": envelope.rcpt_tos, "subject": str(msg["subject"]), "body": msg.get_content()}), flush=True)
        return "250 OK"
