#!/usr/bin/env python3
# Builds the server library, moves every file with a compile error into its part's excluded.props, repeats until green.
import re,subprocess,sys,os,collections,html
args=[a for a in sys.argv[1:] if not a.startswith('--')]
ROOT=os.path.abspath(args[0] if args else '.')
RESET='--reset' in sys.argv
PARTS=['003_ZalmevanOffice365','004_ZalmeVanEssentialsCore','006_ZalmevanConfigurations','008_ZalmevanCommon','009_ZalmevanProductCore','010_ZalmevanActiveDirectory']
def read_excl(part):
    p=os.path.join(ROOT,part,'excluded.props'); d={}
    if os.path.exists(p):
        for m in re.finditer(r'<Compile Remove="\$\(MSBuildThisFileDirectory\)([^"]+)" />(?:\s*<!--(.*?)-->)?',open(p).read()):
            d[m.group(1)]=(m.group(2) or '').strip()
    return d
def write_excl(part,d):
    p=os.path.join(ROOT,part,'excluded.props')
    lines=['<Project>','  <!-- Files of this part not yet in the build, each with the first error that keeps it out. -->','  <ItemGroup>']
    for f in sorted(d):
        lines.append(f'    <Compile Remove="$(MSBuildThisFileDirectory){f}" /> <!-- {d[f]} -->')
    lines+=['  </ItemGroup>','</Project>','']
    open(p,'w').write('\n'.join(lines))
if RESET:
    # Try every file again: drop the entries that only name a compile error; keep the ones written by hand.
    for part in PARTS:
        d=read_excl(part)
        write_excl(part,{f:m for f,m in d.items() if not re.match(r'CS\d+ line',m)})
for it in range(60):
    r=subprocess.run(['dotnet','build',os.path.join(ROOT,'Zalmevan.Server/Zalmevan.Server.csproj'),'--no-restore','-clp:ErrorsOnly','-v:q','-p:WarningLevel=0'],capture_output=True,text=True)
    errs=collections.OrderedDict()
    for line in r.stdout.splitlines():
        m=re.match(r'\s*(/\S+\.cs)\((\d+),(\d+)\): error (CS\d+): (.*?) \[',line)
        if m:
            f=os.path.relpath(m.group(1),ROOT)
            if f not in errs:
                msg=m.group(5).replace('--','-')
                errs[f]=html.escape(f'{m.group(4)} line {m.group(2)}: {msg}'[:160],quote=False)
    print('iteration',it,'files with errors',len(errs),flush=True)
    if not errs:
        if r.returncode!=0: print(r.stdout[-3000:]); sys.exit(1)
        break
    for part in PARTS:
        d=read_excl(part); ch=False
        for f,msg in errs.items():
            if f.startswith(part+'/'):
                d[f[len(part)+1:]]=msg; ch=True
        if ch: write_excl(part,d)
    other=[f for f in errs if not any(f.startswith(p+'/') for p in PARTS)]
    if other: print('errors outside parts:',other[:5]); sys.exit(1)
