# Stand-in for Chrome's part of native messaging: starts the host as Chrome does on Windows,
# writes one message and prints the reply.
# Usage: python3 stubs/chrome.py <path of PaymentBridge.exe> '<JSON message>'
import os, struct, subprocess, sys

exe, message = sys.argv[1], sys.argv[2].encode('utf-8')
command = [exe] if os.name == 'nt' else ['mono', exe]
host = subprocess.Popen(command + ['chrome-extension://noimhnnjjfkpdaamhbmhkajgafdedbfo/', '--parent-window=0'],
                        stdin=subprocess.PIPE, stdout=subprocess.PIPE)
reply = host.communicate(struct.pack('<I', len(message)) + message)[0]
size = struct.unpack('<I', reply[:4])[0]
print(reply[4:4 + size].decode('utf-8'))
