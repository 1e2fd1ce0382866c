#!/usr/bin/env python3
# Resolves a conflicted excluded.props: hand-written entries of both sides, tool entries both sides share.
import re,subprocess,sys
def entries(text):
    d={}
    for m in re.finditer(r'<Compile Remove="\$\(MSBuildThisFileDirectory\)([^"]+)" />(?:\s*<!--(.*?)-->)?',text):
        d[m.group(1)]=(m.group(2) or '').strip()
    return d
def tool(r): return bool(re.match(r'CS\d+ line',r))
for path in sys.argv[1:]:
    ours=entries(subprocess.run(['git','show',':2:'+path],capture_output=True,text=True).stdout)
    theirs=entries(subprocess.run(['git','show',':3:'+path],capture_output=True,text=True).stdout)
    # Hand-written entries from either side; tool entries only where both sides still exclude the file.
    d={}
    for f in set(ours)|set(theirs):
        rs=[r for r in (ours.get(f),theirs.get(f)) if r is not None]
        hand=[r for r in rs if not tool(r)]
        if hand: d[f]=hand[0]
        elif len(rs)==2: d[f]=rs[0]
    lines=['<Project>','  <!-- Files of this part not yet in the build, each with the first error that keeps it out. -->','  <ItemGroup>']
    for f in sorted(d): lines.append(f'    <Compile Remove="$(MSBuildThisFileDirectory){f}" /> <!-- {d[f]} -->')
    lines+=['  </ItemGroup>','</Project>','']
    open(path,'w').write('\n'.join(lines))
    subprocess.run(['git','add',path])
    print(path,len(ours),len(theirs),len(d))
