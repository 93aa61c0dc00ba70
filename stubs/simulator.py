# Stand-in for the product's CCTV simulator, which is not in this repository: only the three calls
# that Setup and the launcher make. Registrations are kept beside this script, one "firm<TAB>address"
# a line. Sending them to the maker's server is not rebuilt: --send-pending moves them to sent.txt.
import os
import sys

here = os.path.dirname(os.path.abspath(__file__))
pending, sent = os.path.join(here, 'pending.txt'), os.path.join(here, 'sent.txt')


def read(path):
    return open(path, encoding='utf-8').read().splitlines() if os.path.exists(path) else []


if sys.argv[1:] == ['--register-stdin']:
    firm, address = (sys.stdin.buffer.readline().decode('utf-8').strip() for _ in range(2))
    if not firm or not address:
        sys.exit('Firma adı ve e-posta adresi gerekli.')
    with open(pending, 'w', encoding='utf-8') as out:
        out.write(firm + '\t' + address + '\n')
elif sys.argv[1:] == ['--send-pending']:
    with open(sent, 'a', encoding='utf-8') as out:
        out.writelines(line + '\n' for line in read(pending))
    if os.path.exists(pending):
        os.remove(pending)
else:
    registered = (read(sent) + read(pending))[-1:]
    print('CCTV Simulation')
    print(registered[0].replace('\t', ' <') + '>' if registered else 'Kayıtlı firma yok.')
