#!/usr/bin/env python3
# A plain stand-in for an ACP agent program (the Gemini CLI, OpenCode): JSON-RPC, one message a line, over stdio.
# Found on PATH as `gemini` and `opencode` (the links beside it) with PATH=stubs/AcpAgent:$PATH. It is not a model:
# asked something ending in a file name, it reads that file through the client (fs/read_text_file) and, when it was
# given an HTTP MCP server, through that server's read_file tool too, then answers with what it read. Asked "Run: X", it
# runs X in a client terminal (terminal/create, wait_for_exit, output, release); asked "Allow: X", it asks the client's
# permission for a tool X (session/request_permission); either way it answers with what came back.
import json, sys, urllib.request

def send(message):
    sys.stdout.write(json.dumps(message) + "\n")
    sys.stdout.flush()

def read():
    line = sys.stdin.readline()
    return json.loads(line) if line else None

session = {}

def ask_client(method, params):
    send({"jsonrpc": "2.0", "id": "c1", "method": method, "params": params})
    while True:
        message = read()
        if message is None:
            sys.exit(0)
        if message.get("id") == "c1" and "method" not in message:
            return message

def run(command):
    created = ask_client("terminal/create", {"sessionId": "s1", "command": command, "args": [], "cwd": session["cwd"]})
    if "error" in created:
        return "Not run: " + created["error"]["message"]
    terminal = {"sessionId": "s1", "terminalId": created["result"]["terminalId"]}
    ask_client("terminal/wait_for_exit", terminal)
    output = ask_client("terminal/output", terminal)["result"]["output"]
    ask_client("terminal/release", terminal)
    return "Ran it: " + output.strip()

def allow(tool):
    answer = ask_client("session/request_permission", {"sessionId": "s1", "toolCall": {"toolCallId": "t1", "title": tool},
        "options": [{"optionId": "yes", "name": "Allow", "kind": "allow_once"}, {"optionId": "no", "name": "Reject", "kind": "reject_once"}]})
    return "Permission: " + json.dumps(answer["result"]["outcome"])

def mcp_read(server, path):
    headers = {h["name"]: h["value"] for h in server.get("headers", [])}
    headers["Content-Type"] = "application/json"
    body = json.dumps({"jsonrpc": "2.0", "id": 1, "method": "tools/call", "params": {"name": "read_file", "arguments": {"path": path}}})
    request = urllib.request.Request(server["url"], data=body.encode(), headers=headers, method="POST")
    with urllib.request.urlopen(request) as response:
        return json.loads(response.read())["result"]["content"][0]["text"]

while True:
    message = read()
    if message is None:
        break
    method, id, params = message.get("method"), message.get("id"), message.get("params") or {}
    if id is None:
        continue
    if method == "initialize":
        result = {"protocolVersion": 1, "agentInfo": {"name": "Fake ACP agent"}, "authMethods": [],
                  "agentCapabilities": {"mcpCapabilities": {"http": True}}, "_meta": {"SignedIn": True}}
    elif method == "session/new":
        session = {"cwd": params["cwd"], "servers": params.get("mcpServers", [])}
        result = {"sessionId": "s1"}
    elif method == "session/prompt":
        text = params["prompt"][0]["text"]
        if text.startswith("Run: ") or text.startswith("Allow: "):
            reply = run(text[5:]) if text.startswith("Run: ") else allow(text[7:])
            send({"jsonrpc": "2.0", "method": "session/update", "params": {"sessionId": "s1", "update": {
                "sessionUpdate": "agent_message_chunk", "content": {"type": "text", "text": reply}}}})
            send({"jsonrpc": "2.0", "id": id, "result": {"stopReason": "end_turn"}})
            continue
        name = text.split()[-1].strip(".?")
        answer = ask_client("fs/read_text_file", {"sessionId": "s1", "path": session["cwd"] + "/" + name})
        said = answer["result"]["content"] if "result" in answer else "error: " + answer["error"]["message"]
        reply = "Through fs: " + said.strip()
        for server in session["servers"]:
            reply += " Through " + server["name"] + ": " + mcp_read(server, name).strip()
        send({"jsonrpc": "2.0", "method": "session/update", "params": {"sessionId": "s1", "update": {
            "sessionUpdate": "agent_message_chunk", "content": {"type": "text", "text": reply}}}})
        result = {"stopReason": "end_turn"}
    else:
        send({"jsonrpc": "2.0", "id": id, "error": {"code": -32601, "message": "no method " + str(method)}})
        continue
    send({"jsonrpc": "2.0", "id": id, "result": result})
