#!/usr/bin/env python3
"""Stand-in for the product's setup program: writes the settings that RenneVex reads at its start.

The registry value RootDirectory (Mono's registry under --registry), <root>\\Service\\Log\\MSSqlCfg and the
rows Num=1 of onguard_user, v3_user and snmp_setting (into the SQL Server stand-in's sqlite file), with
the secrets AES-encrypted by the key the service derives from the ipconfig MAC address and its constants."""
import argparse, json, os, sqlite3, subprocess
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))


def derive_key():
    out = subprocess.run([os.path.join(HERE, 'ipconfig'), '/all'], capture_output=True, text=True, check=True).stdout
    mac = next(line.split(':', 1)[1].strip() for line in out.splitlines() if 'Physical Address' in line)
    return mac[:8] + 'KEY_PLACEHOLDER_24_CHARS', mac[:4] + 'IV_PLACEHOLD'


def encrypt(text, key, iv):
    data = text.encode()
    data += b'\0' * (-len(data) % 16)
    command = ['openssl', 'enc', '-aes-256-cbc', '-nopad', '-a', '-A', '-K', key.encode().hex(), '-iv', iv.encode().hex()]
    return subprocess.run(command, input=data, capture_output=True, check=True).stdout.decode()


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument('--root', required=True, help='the RootDirectory that the registry names')
    parser.add_argument('--registry', required=True, help='the folder that MONO_REGISTRY_PATH names')
    parser.add_argument('--db', required=True, help="the SQL Server stand-in's sqlite3 file")
    parser.add_argument('--sql-server', default='127.0.0.1')
    parser.add_argument('--sql-port', default='1433')
    parser.add_argument('--sql-user', default='sa')
    parser.add_argument('--sql-password', required=True)
    parser.add_argument('--api-url', required=True, help='the OpenAccess base URL, ending in /')
    parser.add_argument('--operator', required=True)
    parser.add_argument('--operator-password', required=True)
    parser.add_argument('--directory', required=True)
    parser.add_argument('--trap-port', default='162')
    parser.add_argument('--receiver', action='append', default=[], metavar='USER:PASSWORD', help='an SNMPv3 user')
    a = parser.parse_args()
    key, iv = derive_key()

    values = os.path.join(a.registry, 'LocalMachine', 'software', 'torrinor', 'rennevex')
    os.makedirs(values, exist_ok=True)
    with open(os.path.join(values, 'values.xml'), 'w') as f:
        f.write('<values><value name="RootDirectory" type="string">%s</value></values>' % escape(a.root))

    sql = [dict(serverip=a.sql_server, port=a.sql_port, login_type='SQL Server Authentication',
                userid=a.sql_user, password_aes=encrypt(a.sql_password, key, iv))]
    os.makedirs(os.path.join(a.root, 'Service', 'Log'), exist_ok=True)
    with open(os.path.join(a.root, 'Service', 'Log', 'MSSqlCfg'), 'w') as f:
        f.write(encrypt(json.dumps(sql), key, iv))

    users = [dict(user_name=encrypt(a.operator, key, iv), password_aes=encrypt(a.operator_password, key, iv),
                  API_URL=a.api_url, directory_id=a.directory)]
    receivers = [dict(UseName=r.split(':', 1)[0], PasswordAES=encrypt(r.split(':', 1)[1], key, iv)) for r in a.receiver]
    with sqlite3.connect(a.db) as db:
        db.execute('INSERT OR REPLACE INTO onguard_user (Num, ONGUARD_USER) VALUES (1, ?)', (json.dumps(users),))
        db.execute('INSERT OR REPLACE INTO v3_user (Num, V3USER) VALUES (1, ?)', (json.dumps(receivers),))
        db.execute('INSERT OR REPLACE INTO snmp_setting (Num, SNMP_CFG) VALUES (1, ?)', (a.trap_port,))


if __name__ == '__main__':
    main()
