#!/usr/bin/env bash
# Starts the example host (standing in for NINA) with the plug-in, the engine stand-in behind the
# project's launcher and the MCP stand-in, in a git-ignored data directory (.run/ at the repo root,
# or $PINS_RUN_DIR). Ports: API_PORT (8790), CHAT_PORT (8791), MCP_PORT (8792).
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
run=${PINS_RUN_DIR:-$repo/.run}
api_port=${API_PORT:-8790} chat_port=${CHAT_PORT:-8791} mcp_port=${MCP_PORT:-8792}
dotnet build "$repo/PinsAI.slnx" -c Release -v quiet -nologo -tl:off "-clp:ErrorsOnly;NoSummary" >&2
bin() { echo "$repo/stubs/$1/bin/Release/net10.0"; }
export XDG_DATA_HOME=$run/data
export PINS_MCP_TOKEN=${PINS_MCP_TOKEN:-$(od -An -N24 -tx1 /dev/urandom | tr -d ' \n')}
mkdir -p "$XDG_DATA_HOME/pins-ai"
chmod 700 "$XDG_DATA_HOME/pins-ai"
# Any file serves the stand-in engine as a model; the runtime checks it against its SHA256.
[ -f "$run/model.gguf" ] || echo "stand-in model $(date +%s)" >"$run/model.gguf"
cat >"$XDG_DATA_HOME/pins-ai/config.json" <<JSON
{"enabled":true,"lazyLoad":false,"modelId":"stand-in","modelPath":"$run/model.gguf",
 "modelSha256":"$(sha256sum "$run/model.gguf" | cut -d' ' -f1)",
 "runtimePath":"$(bin LlamaServer)/LlamaServer","launcherPath":"$repo/PinsAIRuntime/launcher/pins-ai-launcher",
 "contextTokens":4096,"threads":2,"temperature":0.2,"maxOutputTokens":512,"startupTimeoutSeconds":60,"inferenceTimeoutSeconds":60,
 "minAvailableMemoryMiB":256,"maxResidentMemoryMiB":4096,"maxProcessSwapMiB":256,"maxTemperatureC":85,"logLevel":"Information",
 "apiPort":$api_port,"mcpChatEnabled":true,"mcpChatPort":$chat_port,"mcpEndpoint":"http://127.0.0.1:$mcp_port/mcp",
 "languageModel":{"enabled":true,"allowApplications":true,"preferOpenAiCompatibleEndpoint":false,"allowedTopics":["astronomy","astrophotography"]}}
JSON
chmod 600 "$XDG_DATA_HOME/pins-ai/config.json"
dotnet "$(bin McpServer)/McpServer.dll" --port "$mcp_port" &
mcp=$!
trap 'kill $mcp 2>/dev/null; wait $mcp 2>/dev/null || true' EXIT
cat <<TEXT
Local API:      http://127.0.0.1:$api_port  (bearer: the key in $XDG_DATA_HOME/pins-ai/api.key)
MCP chat API:   http://127.0.0.1:$chat_port  (bearer: PINS_MCP_TOKEN=$PINS_MCP_TOKEN)
MCP stand-in:   http://127.0.0.1:$mcp_port/mcp
Configuration:  $XDG_DATA_HOME/pins-ai/config.json
Stop with Ctrl+C (or Ctrl+D).
TEXT
dotnet "$(bin ExampleHost)/ExampleHost.dll"
