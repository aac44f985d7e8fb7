#!/usr/bin/env python3
# Stands in for a Windows Server host that the product reaches over WS-Management (WinRmHelper
# with PlainWsmanPoster: HTTPS, Basic after a 401 challenge): the IIS, Windows-store, PowerShell,
# AD FS, RD Session Host, RD Gateway, RD Web Access, RD Connection Broker and SQL Server deployment
# targets, their verify and test-connection, the iis/sql/adfs/rds discoveries, and the agent push
# (WinRmAgentPushTransport). It answers the shell operations (Create, Command, Send, Receive,
# Signal, Delete) and runs no PowerShell: each script the product sends is recognised by its own
# text and answered with the lines a Windows host prints for it, built from the script's inputs and
# from what earlier scripts left on the host (certificates in stores, site and http.sys bindings,
# the SQL, RDP and gateway certificate, the pushed files). It accepts the one account it is given.
# The host it plays: IIS with 'Default Web Site' (http *:80, https *:443), SQL Server MSSQLSERVER, an
# AD FS farm fs.corp.test with its SSL bindings, and all four RDS roles with this host as the broker;
# an AD FS server cannot be a Web Application Proxy, so a proxy deployment fails as it would there.
# Started with --web-application-proxy it is instead a Web Application Proxy publishing fs.corp.test
# (appproxysvc, no AD FS of its own) and takes the AD FS Web Application Proxy deployment.
# Certificates are read with the openssl CLI.
#   python3 stubs/windows-host/server.py --port 5986 [--bind 127.0.0.1] --user Administrator --password Passw0rd! [--web-application-proxy]
import argparse, base64, hashlib, json, os, re, shutil, ssl, subprocess, tempfile, threading, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

ADFS_APP, IIS_APP = '{5d89a20c-beab-4389-9447-324788eb944a}', '{4dc3e181-e14b-4a21-b022-59fc669b0914}'
SELF_SIGNED = '5A1F0E8C3D2B7A9E6F4C1B0D8E7A6F5C4B3A2918'  # the certificate the roles were set up with
NAME, OS = 'WINHOST', 'Microsoft Windows Server 2022 Standard'
BUILTIN = {'localsystem', '.\\localsystem', 'nt authority\\system', 'nt authority\\localservice', 'nt authority\\networkservice'}
HOST = {
    'stores': {},  # (location, store) lower-cased -> {THUMBPRINT: {subject, issuer, thumb}}
    'sites': {'Default Web Site': [['http', '*:80:'], ['https', '*:443:']]},
    'sslcert': {'ipport=0.0.0.0:443': {'hash': SELF_SIGNED, 'appid': IIS_APP},
                **{k: {'hash': SELF_SIGNED, 'appid': ADFS_APP} for k in ('hostnameport=fs.corp.test:443', 'hostnameport=localhost:443')}},
    'adfs': {'name': 'fs.corp.test', 'port': 443, 'svccomm': SELF_SIGNED},
    'sql': {'MSSQLSERVER': {'id': 'MSSQL16.MSSQLSERVER', 'cert': '', 'force': 0, 'version': '16.0.1000.6'}},
    'rdp': SELF_SIGNED, 'layer': 1, 'gateway': SELF_SIGNED,
    'roles': ['RDS-RD-Server', 'RDS-WEB-ACCESS', 'RDS-GATEWAY', 'RDS-CONNECTION-BROKER'],
    'services': {'adfssrv': 'CORP\\gmsa-adfs$', 'MSSQLSERVER': 'NT Service\\MSSQLSERVER', 'TermService': 'NT AUTHORITY\\NetworkService', 'W3SVC': 'LocalSystem'},
    'files': {}, 'agent': '',
}
LOCK = threading.Lock()
Q = r"'((?:[^']|'')*)'"  # a single-quoted PowerShell literal


class Fail(Exception):
    """A terminating error: the script stops, PowerShell exits 1 and writes the error to stderr."""


class Exit(Exception):
    """The script's own `exit N`."""


def unq(s):
    return s.replace("''", "'")


def assigned(script):
    """The first `$Name = '...'` / `$Name = $true|$false` of each variable: the script's inputs."""
    v = {}
    for m in re.finditer(r"^\s*\$(\w+)\s*=\s*(?:" + Q + r"|\$(true|false)\b)", script, re.M):
        v.setdefault(m[1], unq(m[2]) if m[2] is not None else m[3] == 'true')
    return v


def store(location, name):
    return HOST['stores'].setdefault((location.lower(), name.lower()), {})


def openssl(args, data, env=None):
    r = subprocess.run(['openssl', *args], input=data, capture_output=True, env=env)
    return r.returncode, r.stdout.decode(errors='replace')


def describe(pem):
    _, out = openssl(['x509', '-noout', '-subject', '-issuer', '-fingerprint', '-sha1', '-nameopt', 'RFC2253'], pem.encode())
    f = {k.lower(): v for k, v in (line.split('=', 1) for line in out.splitlines() if '=' in line)}
    return {'subject': f['subject'], 'issuer': f['issuer'], 'thumb': f['sha1 fingerprint'].replace(':', '')}


def import_pfx(v, out):
    """The chain into Root/CA, then the PFX into $StoreLocation\\$StoreName: the leaf's thumbprint."""
    chain = base64.b64decode(v.get('ChainPemB64') or '').decode()
    for pem in re.findall(r'-----BEGIN CERTIFICATE-----.*?-----END CERTIFICATE-----', chain, re.S):
        c = describe(pem)
        name = 'Root' if c['subject'] == c['issuer'] else 'CA'
        store('LocalMachine', name)[c['thumb']] = c
        out.append(f"CA:{name}:{c['thumb']}")
    pfx, env = base64.b64decode(v['PfxB64']), dict(os.environ, PFXPWD=v.get('PfxPwd', ''))
    rc, leaf = openssl(['pkcs12', '-passin', 'env:PFXPWD', '-nokeys', '-clcerts'], pfx, env)
    if rc or 'BEGIN CERTIFICATE' not in leaf:
        raise Fail('The PFX file could not be imported: the specified network password is not correct.')
    if 'PRIVATE KEY' not in openssl(['pkcs12', '-passin', 'env:PFXPWD', '-nocerts', '-nodes'], pfx, env)[1]:
        raise Fail('Imported certificate has no private key.')
    c = describe(leaf)
    store(v['StoreLocation'], v['StoreName'])[c['thumb']] = c
    return c['thumb']


def remove_old(v, thumb, out):
    old = v.get('OldThumbprint', '')
    if v.get('RemoveOldCert') and old and old.upper() != thumb.upper():
        s = store(v['StoreLocation'], v['StoreName'])
        out.append(('REMOVED_OLD:' if s.pop(old.upper(), None) else 'REMOVE_SKIP:not_found:') + old)


def grant(service, out):
    account = HOST['services'].get(service)
    if account is None:
        out.append('KEYACL_SKIP:service_not_found:' + service)
    elif account.lower() in BUILTIN:
        out.append('KEYACL_SKIP:builtin:' + account)
    else:
        out.append(f'KEYACL_GRANTED:{account}:{service}')


def gateway_sync(thumb, out):
    # Sync-TeldaBexGatewayCertificate: http.sys bindings here never displace the gateway's record.
    out.append('RDGW_UNAFFECTED' if HOST['gateway'] == thumb.upper() else 'RDGW_INDEPENDENT:' + HOST['gateway'])


def local_task(v, out):
    # Invoke-TeldaBexLocalTask: Register-ScheduledTask checks the account's password.
    if not v['TaskPassword']:
        out.append('LOCALTASK:as=SYSTEM')
    elif v['TaskPassword'] != PASSWORD:
        raise Fail('Register-ScheduledTask : The user name or password is incorrect.')
    else:
        out.append('LOCALTASK:as=' + v['TaskUser'])


def on_broker(name):
    return name.split('.')[0].upper() in (NAME, 'LOCALHOST')


def sslkey(ip, port, sni):
    return f'hostnameport={sni}:{port}' if sni else f"ipport={'0.0.0.0' if ip == '*' else ip}:{port}"


# ── Deployments ───────────────────────────────────────────────────────────────

def iis_deploy(s, v, out):
    thumb = import_pfx(v, out)
    out.append('OK:' + thumb)
    for i, site in enumerate(json.loads(v['SitesJson'])):
        ip, port, sni = site['BindingIp'], str(site['BindingPort']), site['SniHostHeader']
        bindings = HOST['sites'].get(site['SiteName'])
        if bindings is None:
            out.append(f"SITE_FAIL:{i}:Cannot find path 'IIS:\\Sites\\{site['SiteName']}' because it does not exist.")
            continue
        bindings[:] = [b for b in bindings if not (b[0] == 'https' and b[1].split(':', 2)[1:] == [port, sni])]
        bindings.append(['https', f'{ip}:{port}:{sni}'])
        HOST['sslcert'][sslkey(ip, port, sni)] = {'hash': thumb, 'appid': IIS_APP}
        gateway_sync(thumb, out)
        out.append(f'SITE_OK:{i}')
    remove_old(v, thumb, out)


def store_deploy(s, v, out):
    thumb = import_pfx(v, out)
    if v['ServiceRestart'] and v['ServiceRestart'] not in HOST['services']:
        raise Fail(f"Cannot find any service with service name '{v['ServiceRestart']}'.")
    out.append('OK:' + thumb)
    remove_old(v, thumb, out)


def adfs_deploy(s, v, out):
    thumb = import_pfx(v, out)
    try:
        name = v['ProvidedAdfsName'] or HOST['adfs']['name']
        out.append('ADFSNAME:' + name)
        grant('adfssrv', out)
        keys = [k for k, b in HOST['sslcert'].items()
                if b['appid'] == ADFS_APP or name.lower() in k.lower() or k.startswith('hostnameport=localhost:')]
        if not keys:
            raise Fail(f"Could not find any AD FS SSL binding for '{name}' (appid {ADFS_APP}). Inspect with: netsh http show sslcert")
        out.append('BINDINGS:' + ','.join(keys))
        for k in keys:
            HOST['sslcert'][k]['hash'] = thumb
        HOST['adfs']['svccomm'] = thumb
        out += ['SSLBIND:Set-AdfsSslCertificate', 'REBOUND:all bindings updated by Set-AdfsSslCertificate', 'SVCCOMM:updated', 'OK:' + thumb]
        remove_old(v, thumb, out)
    except Fail as e:
        out.append(f'DIAG:failed: {e}')
        raise


def rdsh_deploy(s, v, out):
    thumb = import_pfx(v, out)
    out += ['RDPKEYACL:granted:NT AUTHORITY\\NetworkService', 'RDPCERT_BEFORE:' + HOST['rdp'], 'RDPCERT_AFTER:' + thumb]
    HOST['rdp'] = thumb
    if v['RequireTls']:
        HOST['layer'] = 2
    out += ['RDPTLS:required' if v['RequireTls'] else f"RDPTLS:unchanged:{HOST['layer']}", 'OK:' + thumb]
    remove_old(v, thumb, out)


def wap_deploy(s, v, out):
    thumb = import_pfx(v, out)
    if 'appproxysvc' not in HOST['services']:
        e = "The specified module 'WebApplicationProxy' was not loaded because no valid module file was found in any module directory."
        out.append('DIAG:failed: ' + e)
        raise Fail(e)
    # Set-WebApplicationProxySslCertificate, then each binding of the AD FS application deleted and re-added.
    for k, b in HOST['sslcert'].items():
        if b['appid'] == ADFS_APP:
            HOST['sslcert'][k] = {'hash': thumb, 'appid': ADFS_APP}
            out.append('REBOUND:' + k)
    grant('appproxysvc', out)
    out += ['SVCRESTART:ok', 'OK:' + thumb]
    remove_old(v, thumb, out)


def rds_server_deploy(s, v, out):
    # RdsPerServerExecutorBase: the gateway's own record, or the https bindings of the site with /RDWeb.
    thumb = import_pfx(v, out)
    if 'RDGW_BEFORE:' in s:
        out += ['RDGW_BEFORE:' + HOST['gateway'], 'RDGW_AFTER:' + thumb.upper(), 'RDGW_RESTART:ok']
        HOST['gateway'] = thumb.upper()
    else:
        out.append('RDWEB_SITE:Default Web Site')
        https = [b[1] for b in HOST['sites']['Default Web Site'] if b[0] == 'https']
        if not https:
            raise Fail("Site 'Default Web Site' has no https binding to rebind. Add one (or use an IIS target) first.")
        for info in https:
            HOST['sslcert'][sslkey(*info.split(':', 2))] = {'hash': thumb, 'appid': IIS_APP}
            out.append('REBOUND:' + info)
        gateway_sync(thumb, out)
    out.append('APPLIED:' + thumb)
    if 'DEPLOYMENT_REG:skipped' in s:
        out.append('DEPLOYMENT_REG:skipped:no ConnectionBroker configured')
    else:
        try:
            local_task(v, out)
            out.append('DEPLOYMENT_REG:' + ('ok' if on_broker(v['regBroker']) else 'failed: The RD Connection Broker server is not available.'))
        except Fail as e:
            out.append(f'DEPLOYMENT_REG:{e}')
    out.append('OK:' + thumb)
    remove_old(v, thumb, out)


def rds_broker_deploy(s, v, out):
    # RdsCertificateExecutorBase: Set-RDCertificate for each role, in a local task on the broker.
    thumb = import_pfx(v, out)
    local_task(v, out)
    roles = re.findall(r"'(\w+)'", re.search(r"\$RdsRoles\s*=\s*@\(([^)]*)\)", s)[1])
    broker = on_broker(v['ConnectionBroker'] or NAME)
    out += [f'ROLE_OK:{r}' if broker else f'ROLE_ERR:{r}:The RD Connection Broker server is not available.' for r in roles]
    if not broker:
        raise Fail(' | '.join(out[-len(roles):]))
    out.append('OK:' + thumb)
    remove_old(v, thumb, out)


def sql_deploy(s, v, out):
    thumb, name = import_pfx(v, out), v['InstanceName']
    service = 'MSSQLSERVER' if name == 'MSSQLSERVER' else 'MSSQL$' + name
    out.append('SQLSVC:' + service)
    root = 'HKLM:\\SOFTWARE\\Microsoft\\Microsoft SQL Server'
    instance = HOST['sql'].get(name)
    if instance is None:
        raise Fail(f"SQL Server instance '{name}' not found under {root}\\Instance Names\\SQL. Installed instances: {', '.join(HOST['sql'])}")
    out.append(f"SQLREG:{root}\\{instance['id']}\\MSSQLServer\\SuperSocketNetLib")
    grant(service, out)
    instance['cert'] = thumb.lower()
    out.append('SQLCERT:' + instance['cert'])
    if v['ForceEncryption']:
        instance['force'] = 1
        out.append('SQLFORCE:1')
    out += ['SQLRESTART:' + service, 'OK:' + instance['cert']]
    remove_old(v, thumb, out)


# ── Verify (DeploymentConnectivityService): the store first, then what the role uses ─────────

def verify(s, v, out):
    m = re.search(r"X509Store\]::new\(" + Q + ", " + Q + r"\)", s)
    thumb = unq(re.search(r"\$_\.Thumbprint -ieq " + Q, s)[1]).upper()
    if thumb not in store(unq(m[2]), unq(m[1])):
        out.append('MISSING:not_in_store' if 'MISSING:not_in_store' in s else 'MISSING')
    elif 'SITE_BOUND:' in s:
        for i, site in enumerate(json.loads(unq(re.search(r"@\(" + Q + r" \| ConvertFrom-Json\)", s)[1]))):
            sni = site['SniHostHeader']
            binding = next((b[1].split(':', 2) for b in HOST['sites'].get(site['SiteName'], []) if b[0] == 'https'
                            and b[1].split(':')[1] == str(site['BindingPort']) and (not sni or b[1].endswith(':' + sni))), None)
            bound = binding and HOST['sslcert'].get(sslkey(*binding), {}).get('hash', '').upper() == thumb
            out.append(f"SITE_{'BOUND' if bound else 'NOT_BOUND'}:{i}")
    elif 'netsh http show sslcert hostnameport=' in s:
        name, port = v['adfsName'] or HOST['adfs']['name'], re.search(r':(\d+)"', s)[1]
        bound = HOST['sslcert'].get(f'hostnameport={name}:{port}', {}).get('hash', '').upper() == thumb
        out.append('VERIFIED:bound' if bound else 'PARTIAL:in_store_not_bound')
    elif '$inst = ' in s:
        instance = HOST['sql'].get(v['inst'])
        out.append('PARTIAL:instance_not_found' if instance is None
                   else 'VERIFIED:configured' if instance['cert'].upper() == thumb else 'PARTIAL:in_store_not_configured')
    elif 'Win32_TSGeneralSetting' in s:
        out.append('VERIFIED:configured' if HOST['rdp'].upper() == thumb else 'PARTIAL:in_store_not_configured')
    else:
        out.append('VERIFIED')


# ── Discovery (ConvertTo-Json -Compress of what the host has) ─────────────────────────────────

def compact(o):
    return json.dumps(o, separators=(',', ':'))


def iis_discover(s, v, out):
    out.append(compact([dict(zip(('site', 'protocol', 'ip', 'port', 'host'), [n, p, *i.split(':')]))
                        for n, bindings in HOST['sites'].items() for p, i in bindings if p == 'https']))


def sql_discover(s, v, out):
    out.append(compact({'instances': [{
        'instanceName': n, 'serviceName': n if n == 'MSSQLSERVER' else 'MSSQL$' + n,
        'serviceAccount': HOST['services'].get(n if n == 'MSSQLSERVER' else 'MSSQL$' + n), 'serviceState': 'Running',
        'currentThumbprint': i['cert'], 'forceEncryption': bool(i['force']), 'version': i['version']} for n, i in HOST['sql'].items()]}))


def adfs_discover(s, v, out):
    # A proxy host has the WebApplicationProxy module and appproxysvc, but no ADFS module to ask.
    proxy = 'appproxysvc' in HOST['services']
    a = dict.fromkeys(('name', 'port', 'svccomm', 'role')) if proxy else {**HOST['adfs'], 'role': 'PrimaryComputer'}
    out.append(compact({
        'federationServiceName': a['name'], 'httpsPort': a['port'], 'serviceAccount': HOST['services']['appproxysvc' if proxy else 'adfssrv'],
        'serviceState': 'Running', 'farmRole': a['role'], 'serviceCommsThumbprint': a['svccomm'],
        'adfsModulePresent': not proxy, 'proxyRoleDetected': proxy,
        'sslBindings': [{'hostPort': k.split('=', 1)[1], 'thumbprint': b['hash']} for k, b in HOST['sslcert'].items()]}))


def rds_discover(s, v, out):
    # The RemoteDesktop module is here, but Get-RDCertificate cannot reach the broker from a WinRM
    # logon (double hop): the script's own note says so.
    out.append(compact({'deploymentBroker': NAME, 'localRoles': HOST['roles'], 'roles': [],
                        'sessionHostThumbprint': HOST['rdp'], 'gatewayThumbprint': HOST['gateway'].lower(),
                        'note': unq(re.search(r"\$note = " + Q, s)[1])}))


# ── Agent push (WinRmAgentPushTransport): preflight, staging, chunks, msiexec ─────────────────

def preflight(s, v, out):
    out.append(f"TELDABEX_PREFLIGHT|{OS}|{HOST['agent']}")


def push_init(s, v, out):
    for path in [p for p in HOST['files'] if p.lower().startswith(v['d'].lower() + '\\')]:
        del HOST['files'][path]
    m = re.search(r"\[IO\.File\]::Create\(" + Q + r"\)\s*try \{ \$fs\.SetLength\((\d+)\)", s)
    HOST['files'][unq(m[1])] = bytearray(int(m[2]))
    out.append('TELDABEX_OK')


def push_chunk(s, v, out):
    data, offset = base64.b64decode(re.search(r"FromBase64String\('([^']*)'\)", s)[1]), int(re.search(r'Seek\((\d+),', s)[1])
    f = HOST['files'].get(v['p'])
    if f is None:
        raise Fail(f"Could not find file '{v['p']}'.")
    f[offset:offset + len(data)] = data
    out.append('TELDABEX_OK')


def push_install(s, v, out):
    names = dict(re.findall(r"\$(msi|cfg)=Join-Path \$d " + Q, s))
    msi, cfg = v['d'] + '\\' + unq(names['msi']), v['d'] + '\\' + unq(names['cfg'])
    if msi not in HOST['files']:
        raise Fail(f"Cannot find path '{msi}' because it does not exist.")
    digest = hashlib.sha256(HOST['files'][msi]).hexdigest().upper()
    if digest != re.search(r"if \(\$hash -ne '([0-9A-Fa-f]*)'\)", s)[1].upper():
        out.append('TELDABEX_HASH_MISMATCH|' + digest)
        raise Exit(1)
    HOST['files'][cfg] = base64.b64decode(re.search(r"FromBase64String\('([^']*)'\)", s)[1])
    # msiexec opens only an OLE compound file; the agent's version is the one the package is named for.
    if HOST['files'][msi][:8] == bytes.fromhex('D0CF11E0A1B11AE1'):
        code, tail = 0, ''
        HOST['agent'] = (re.search(r'-(\d+(?:\.\d+)+)\.msi$', msi) or [None, '0.0.0'])[1]
        del HOST['files'][msi]
    else:
        code, tail = 1620, 'MSI (c) Note: 1: 2203 2: ' + msi + ' 3: -2147286960 This installation package could not be opened.'
    del HOST['files'][cfg]
    out.append(f"TELDABEX_INSTALL|{code}|{HOST['agent']}|{tail}")


# ── Any other script: the few statements an operator's script (PowerShell target) is made of ──

def operator(s, v, out):
    def text(expr):
        expr = expr.strip()
        if expr.startswith("'") and expr.endswith("'"):
            return unq(expr[1:-1])
        if expr.startswith('"') and expr.endswith('"'):
            return re.sub(r'\$(?:\{(\w+)\}|(\w+))', lambda m: str(v.get(m[1] or m[2], '')), expr[1:-1])
        raise Fail(f"windows-host stand-in: it prints only quoted strings, not {expr}")
    body = re.sub(r"^\s*\$\w+\s*=\s*(" + Q + r"|\$(true|false)\b|\[datetime\]::Parse\(" + Q + r"\))\s*$", '', s, flags=re.M)
    for m in re.finditer(r"\$(\w+)\s*=\s*\[datetime\]::Parse\(" + Q + r"\)", s):
        v[m[1]] = unq(m[2])
    for line in (l.strip() for l in body.splitlines()):
        if not line or line.startswith('#'):
            continue
        if m := re.fullmatch(r'exit\s+(\d+)', line):
            raise Exit(int(m[1]))
        if m := re.fullmatch(r'throw\s+(.+)', line):
            raise Fail(text(m[1]))
        m = re.fullmatch(r'(?:Write-(?:Output|Host)\s+)?(.+)', line)
        if not m[1][:1] in '\'"':
            raise Fail(f"windows-host stand-in: it does not answer the statement '{line}'")
        out.append(text(m[1]))


HANDLERS = [
    (lambda s: s.startswith('$CertPem '), operator),  # PowerShell target: its variables, then the operator's script
    (lambda s: 'TELDABEX_PREFLIGHT|' in s, preflight),
    (lambda s: '.SetLength(' in s, push_init),
    (lambda s: '$fs.Seek(' in s, push_chunk),
    (lambda s: 'msiexec.exe' in s, push_install),
    (lambda s: s.startswith('$store = '), verify),
    (lambda s: 'Get-Website' in s, iis_discover),
    (lambda s: 'InstalledInstances' in s, sql_discover),
    (lambda s: 'Get-AdfsProperties' in s and 'sslBindings' in s, adfs_discover),
    (lambda s: "'RDS-RD-Server'" in s, rds_discover),
    (lambda s: '$SitesJson' in s, iis_deploy),
    (lambda s: '$ProvidedAdfsName' in s, adfs_deploy),
    (lambda s: '$RequireTls' in s, rdsh_deploy),
    (lambda s: '$RdsRoles' in s, rds_broker_deploy),
    (lambda s: 'APPLIED:' in s, rds_server_deploy),
    (lambda s: 'Set-WebApplicationProxySslCertificate' in s, wap_deploy),
    (lambda s: '$InstanceName' in s and 'SuperSocketNetLib' in s, sql_deploy),
    (lambda s: '$Exportable' in s, store_deploy),
    (lambda s: True, operator),
]


def run(script):
    """(stdout, stderr, exit code) of one script, as powershell.exe -EncodedCommand gives them."""
    out = []
    handler = next(h for match, h in HANDLERS if match(script))
    try:
        with LOCK:
            handler(script, assigned(script), out)
        code, err = 0, ''
    except Exit as e:
        code, err = e.args[0], ''
    except Exception as e:  # a Fail, or a script this stand-in cannot answer
        code = 1
        err = ('#< CLIXML\r\n<Objs Version="1.1.0.1" xmlns="http://schemas.microsoft.com/powershell/2004/04">'
               f'<S S="Error">{escape(str(e) if isinstance(e, Fail) else "windows-host stand-in: " + repr(e))}_x000D__x000A_</S></Objs>')
    return ''.join(line + '\r\n' for line in out), err, code


# ── WS-Management ─────────────────────────────────────────────────────────────────────────────

SHELL_NS = 'http://schemas.microsoft.com/wbem/wsman/1/windows/shell'
SHELLS = {}  # ShellId -> {CommandId: {'stdin': str, 'result': (stdout, stderr, code) | None}}


def envelope(action, body):
    return (f'<s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope" xmlns:a="http://schemas.xmlsoap.org/ws/2004/08/addressing"'
            f' xmlns:rsp="{SHELL_NS}"><s:Header><a:Action>{action}</a:Action><a:MessageID>uuid:{uuid.uuid4()}</a:MessageID>'
            f'</s:Header><s:Body>{body}</s:Body></s:Envelope>')


def fault(code, message):
    return envelope('http://schemas.dmtf.org/wbem/wsman/1/wsman/fault',
                    f'<s:Fault><s:Code><s:Value>s:Receiver</s:Value></s:Code><s:Reason><s:Text xml:lang="en-US">{message}</s:Text></s:Reason>'
                    f'<s:Detail><f:WSManFault xmlns:f="http://schemas.microsoft.com/wbem/wsman/1/wsmanfault" Code="{code}">'
                    f'<f:Message>{message}</f:Message></f:WSManFault></s:Detail></s:Fault>')


def stream(name, command, text):
    data = base64.b64encode(text.encode()).decode() if text else ''
    return (f'<rsp:Stream Name="{name}" CommandId="{command}">{data}</rsp:Stream>' if data else '') + \
        f'<rsp:Stream Name="{name}" CommandId="{command}" End="true"/>'


def answer(soap):
    """(HTTP status, reply envelope) for one WS-Man request."""
    action = re.search(r'<(?:\w+:)?Action[^>]*>([^<]+)<', soap)[1].rsplit('/', 1)[1]
    shell_id = (re.search(r'<(?:\w+:)?Selector Name="ShellId">([^<]+)<', soap) or [None, None])[1]
    if action == 'Create':
        shell_id = str(uuid.uuid4()).upper()
        SHELLS[shell_id] = {}
        return 200, envelope('http://schemas.xmlsoap.org/ws/2004/09/transfer/CreateResponse',
                             f'<rsp:Shell><rsp:ShellId>{shell_id}</rsp:ShellId><rsp:InputStreams>stdin</rsp:InputStreams>'
                             f'<rsp:OutputStreams>stdout stderr</rsp:OutputStreams></rsp:Shell>')
    shell = SHELLS.get(shell_id)
    if shell is None:
        return 400, fault(2150858843, f'The request for the Windows Remote Shell with ShellId {shell_id} failed because the shell was not found on the server.')
    if action == 'Delete':
        del SHELLS[shell_id]
        return 200, envelope('http://schemas.xmlsoap.org/ws/2004/09/transfer/DeleteResponse', '')
    if action == 'Command':
        command = str(uuid.uuid4()).upper()
        shell[command] = {'stdin': '', 'result': None}
        return 200, envelope(f'{SHELL_NS}/CommandResponse', f'<rsp:CommandResponse><rsp:CommandId>{command}</rsp:CommandId></rsp:CommandResponse>')
    command = re.search(r'CommandId="([^"]+)"', soap)[1]
    if command not in shell:
        return 400, fault(2150858843, f'The command {command} was not found in shell {shell_id}.')
    c = shell[command]
    if action == 'Send':
        m = re.search(r'<(?:\w+:)?Stream Name="stdin"([^>]*)>([^<]*)<', soap)
        c['stdin'] += base64.b64decode(m[2]).decode()
        if 'End="true"' in m[1]:
            c['result'] = run(c['stdin'])
        return 200, envelope(f'{SHELL_NS}/SendResponse', '<rsp:SendResponse/>')
    if action == 'Signal':
        del shell[command]
        return 200, envelope(f'{SHELL_NS}/SignalResponse', '<rsp:SignalResponse/>')
    if action == 'Receive':
        if c['result'] is None:  # stdin not closed yet: nothing ran
            return 400, fault(2150858793, 'The WS-Management service cannot complete the operation within the time specified in OperationTimeout. TimedOut')
        stdout, stderr, code = c['result']
        return 200, envelope(f'{SHELL_NS}/ReceiveResponse',
                             f'<rsp:ReceiveResponse>{stream("stdout", command, stdout)}{stream("stderr", command, stderr)}'
                             f'<rsp:CommandState CommandId="{command}" State="{SHELL_NS}/CommandState/Done">'
                             f'<rsp:ExitCode>{code}</rsp:ExitCode></rsp:CommandState></rsp:ReceiveResponse>')
    return 400, fault(2150858817, f'The action {action} is not supported by the service.')


class WsMan(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_POST(self):
        soap = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode()
        if self.headers.get('Authorization') != AUTH:
            status, body, extra = 401, '', [('WWW-Authenticate', 'Basic realm="WSMAN"')]
        elif self.path != '/wsman':
            status, body, extra = 404, '', []
        else:
            (status, body), extra = answer(soap), []
        data = body.encode()
        self.send_response(status)
        for k, val in extra:
            self.send_header(k, val)
        self.send_header('Content-Type', 'application/soap+xml;charset=UTF-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    p = argparse.ArgumentParser(description='Windows host stand-in: WS-Management over HTTPS')
    p.add_argument('--bind', default='127.0.0.1')
    p.add_argument('--port', type=int, default=5986)
    p.add_argument('--user', required=True)
    p.add_argument('--password', required=True)
    p.add_argument('--web-application-proxy', action='store_true', help='play a Web Application Proxy host instead of the AD FS server')
    a = p.parse_args()
    if a.web_application_proxy:
        del HOST['services']['adfssrv']
        HOST['services']['appproxysvc'] = 'LocalSystem'
    PASSWORD = a.password
    AUTH = 'Basic ' + base64.b64encode(f'{a.user}:{a.password}'.encode()).decode()
    tls = tempfile.mkdtemp()
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'ec', '-pkeyopt', 'ec_paramgen_curve:P-256', '-nodes', '-days', '30',
                    '-subj', f'/CN={NAME}', '-keyout', f'{tls}/key.pem', '-out', f'{tls}/cert.pem'], check=True, capture_output=True)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(f'{tls}/cert.pem', f'{tls}/key.pem')
    shutil.rmtree(tls)
    server = ThreadingHTTPServer((a.bind, a.port), WsMan)
    server.daemon_threads = True
    server.socket = ctx.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    print(f'windows-host stand-in: WS-Management on https://{a.bind}:{a.port}/wsman (user {a.user})', flush=True)
    server.serve_forever()
