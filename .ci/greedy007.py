#!/usr/bin/env python3
# greedy.py for part 007: builds 007_ZalmevanWebPortal/ZalmevanWebPortal.csproj (which builds the library first),
# moves every 007 file with a compile error into 007_ZalmevanWebPortal/excluded.props, repeats until green.
# Usage: greedy007.py ROOT [--reset]   (--reset drops the tool-written "CS.... line" entries first)
import re,subprocess,sys,os,collections,html
args=[a for a in sys.argv[1:] if not a.startswith('--')]
ROOT=os.path.abspath(args[0] if args else '.')
RESET='--reset' in sys.argv
PART='007_ZalmevanWebPortal'
PROJ=os.path.join(ROOT,PART,'ZalmevanWebPortal.csproj')
def read_excl():
    p=os.path.join(ROOT,PART,'excluded.props'); d={}
    if os.path.exists(p):
        for m in re.finditer(r'<Compile Remove="\$\(MSBuildThisFileDirectory\)([^"]+)" />(?:\s*<!--(.*?)-->)?',open(p).read()):
            d[m.group(1)]=(m.group(2) or '').strip()
    return d
def write_excl(d):
    p=os.path.join(ROOT,PART,'excluded.props')
    lines=['<Project>','  <!-- Files of this part not yet in the build, each with the reason that keeps it out. -->','  <ItemGroup>']
    for f in sorted(d):
        lines.append(f'    <Compile Remove="$(MSBuildThisFileDirectory){f}" /> <!-- {d[f]} -->')
    lines+=['  </ItemGroup>','</Project>','']
    open(p,'w').write('\n'.join(lines))
if RESET:
    write_excl({f:m for f,m in read_excl().items() if not re.match(r'CS\d+ line',m)})
for it in range(60):
    r=subprocess.run(['dotnet','build',PROJ,'--no-restore','-clp:ErrorsOnly','-v:q','-p:WarningLevel=0'],capture_output=True,text=True)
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
    other=[f for f in errs if not f.startswith(PART+'/')]
    if other: print('errors outside 007 (run greedy.py first):',other[:5]); sys.exit(1)
    d=read_excl()
    for f,msg in errs.items():
        d[f[len(PART)+1:]]=msg
    write_excl(d)
