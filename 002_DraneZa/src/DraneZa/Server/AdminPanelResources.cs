/*
 * Holds the admin panel's single-page front end as three embedded strings, which AdminPanel serves
 * at /, /styles.css and /admin.js. The markup declares the element IDs the script writes into, the
 * stylesheet defines the classes the script toggles, and the script polls the JSON API every three
 * seconds and opens a lobby WebSocket when a lobby is chosen. Renaming an ID or class in one
 * string therefore needs the same change in the others, and in the JSON property names the script
 * reads.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DraneZa.Server;

/// <summary>
/// Each property is expression-bodied and returns a verbatim literal. Inside these @-strings a
/// doubled quote stands for one quote character, so any quote added to the markup or script must be
/// doubled. The strings are not interpolated, so the script's template placeholders such as
/// ${lobby.lobbyId} pass through to the browser unchanged.
/// </summary>
public static class AdminResources
{
    /// <summary>
    /// The five nav buttons carry data-view values that the script turns into section IDs by
    /// appending -view, so dashboard toggles dashboard-view; only the dashboard starts active. The
    /// script tag sits at the end of the body so that its top-level lookups find these elements
    /// already parsed. Every ID the script fills or listens on, such as uptime, players-list,
    /// games-list, event-list and the three console controls, is declared here.
    /// </summary>
    public static string Html => @"<!DOCTYPE html>
<html lang=""en"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <title>DraneZa Admin Panel</title>
    <link rel=""stylesheet"" href=""/styles.css"">
</head>
<body>
    <div class=""admin-container"">
        <header class=""admin-header"">
            <h1>DraneZa Admin Panel</h1>
            <div class=""connection-status"" id=""connection-status"">
                <span class=""status-indicator""></span>
                <span class=""status-text"">Connecting...</span>
            </div>
        </header>

        <nav class=""admin-nav"">
            <button class=""nav-btn active"" data-view=""dashboard"">Dashboard</button>
            <button class=""nav-btn"" data-view=""players"">Players</button>
            <button class=""nav-btn"" data-view=""games"">Games</button>
            <button class=""nav-btn"" data-view=""console"">Console</button>
            <button class=""nav-btn"" data-view=""events"">Events</button>
        </nav>

        <main class=""admin-content"">
            <section class=""view active"" id=""dashboard-view"">
                <h2>Server Status</h2>
                <div class=""status-grid"">
                    <div class=""status-card"">
                        <h3>Uptime</h3>
                        <p id=""uptime"">-</p>
                    </div>
                    <div class=""status-card"">
                        <h3>Tick Rate</h3>
                        <p id=""tick-rate"">-</p>
                    </div>
                    <div class=""status-card"">
                        <h3>Packets/sec</h3>
                        <p id=""packets-sec"">-</p>
                    </div>
                    <div class=""status-card"">
                        <h3>Total Packets</h3>
                        <p id=""total-packets"">-</p>
                    </div>
                </div>

                <h2>Recent Activity</h2>
                <div class=""activity-list"" id=""recent-activity"">
                    <div class=""loading"">Loading...</div>
                </div>
            </section>

            <section class=""view"" id=""players-view"">
                <h2>Connected Players</h2>
                <div class=""table-container"">
                    <table class=""data-table"">
                        <thead>
                            <tr>
                                <th>Player ID</th>
                                <th>Name</th>
                                <th>Lobby</th>
                                <th>Connected</th>
                                <th>Status</th>
                            </tr>
                        </thead>
                        <tbody id=""players-list"">
                            <tr><td colspan=""5"" class=""loading"">Loading players...</td></tr>
                        </tbody>
                    </table>
                </div>
            </section>

            <section class=""view"" id=""games-view"">
                <h2>Active Games</h2>
                <div class=""games-list"" id=""games-list"">
                    <div class=""loading"">Loading games...</div>
                </div>
            </section>

            <section class=""view"" id=""console-view"">
                <div class=""section-header"">
                    <h2>Admin Console</h2>
                    <p class=""console-hint"">Select a lobby from the Games tab to target commands</p>
                </div>
                <div class=""console-container"">
                    <div class=""console-output"" id=""console-output"">
                        <div class=""console-line system"">Welcome to DraneZa Admin Console</div>
                        <div class=""console-line system"">Select a lobby to begin executing commands</div>
                    </div>
                    <div class=""console-input-row"">
                        <input type=""text"" class=""console-input"" id=""console-input"" placeholder=""Type command or click a lobby..."" autocomplete=""off"">
                        <button class=""btn btn-primary"" id=""console-execute"">Execute</button>
                        <button class=""btn btn-secondary"" id=""console-clear"">Clear</button>
                    </div>
                </div>
            </section>

            <section class=""view"" id=""events-view"">
                <h2>Game Events</h2>
                <div class=""event-list"" id=""event-list"">
                    <div class=""loading"">Loading events...</div>
                </div>
            </section>
        </main>
    </div>
    <script src=""/admin.js""></script>
</body>
</html>";

    /// <summary>
    /// A view is hidden until it carries the active class, which the navigation code moves between
    /// sections. The status indicator pulses red until the script adds connected. Badge and event
    /// colours are keyed by lowercased server values: a lobby status of Playing, Lobby or Meeting
    /// maps to playing, lobby or meeting, and an event type of Error, Warning, Info or Success to
    /// the matching event-item rule; any other value gets no colour rule. Console lines of type
    /// system, user, response and error each have their own colour.
    /// </summary>
    public static string Css => @"* { margin: 0; padding: 0; box-sizing: border-box; }
body { font-family: Arial, sans-serif; background: #1a1a2e; color: #eee; min-height: 100vh; }
.admin-container { max-width: 1400px; margin: 0 auto; padding: 20px; }
.admin-header { display: flex; justify-content: space-between; align-items: center; padding: 20px; background: rgba(255,255,255,0.05); border-radius: 10px; margin-bottom: 20px; }
.admin-header h1 { color: #f39c12; display: flex; align-items: center; gap: 10px; margin: 0; }
.connection-status { display: flex; align-items: center; gap: 8px; padding: 8px 16px; background: rgba(0,0,0,0.3); border-radius: 20px; }
.status-indicator { width: 10px; height: 10px; border-radius: 50%; background: #e74c3c; animation: pulse 1s infinite; }
.status-indicator.connected { background: #27ae60; animation: none; }
@keyframes pulse { 0%, 100% { opacity: 1; } 50% { opacity: 0.5; } }
.admin-nav { display: flex; gap: 10px; margin-bottom: 20px; }
.nav-btn { padding: 12px 24px; background: rgba(255,255,255,0.1); border: none; border-radius: 8px; color: #888; cursor: pointer; transition: all 0.3s; }
.nav-btn:hover { background: rgba(255,255,255,0.2); }
.nav-btn.active { background: #3498db; color: #fff; }
.admin-content { background: rgba(255,255,255,0.05); border-radius: 10px; padding: 20px; min-height: 500px; }
.view { display: none; }
.view.active { display: block; }
.view h2 { color: #f39c12; margin-bottom: 20px; padding-bottom: 10px; border-bottom: 2px solid #f39c12; }
.status-grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(150px, 1fr)); gap: 15px; margin-bottom: 30px; }
.status-card { padding: 20px; background: rgba(0,0,0,0.3); border-radius: 10px; text-align: center; }
.status-card h3 { color: #888; font-size: 12px; margin-bottom: 10px; text-transform: uppercase; }
.status-card p { color: #2ecc71; font-size: 24px; font-weight: bold; margin: 0; }
.activity-list { display: flex; flex-direction: column; gap: 10px; }
.activity-item { padding: 15px; background: rgba(0,0,0,0.2); border-radius: 8px; display: flex; justify-content: space-between; align-items: center; }
.activity-item .time { color: #888; font-size: 12px; }
.activity-item .event { color: #2ecc71; font-weight: bold; }
.play-area { display: flex; gap: 10px; margin-bottom: 20px; padding: 15px; background: rgba(255,255,255,0.05); border-radius: 10px; flex-wrap: wrap; }
.btn { padding: 12px 20px; border: none; border-radius: 8px; cursor: pointer; font-weight: bold; transition: all 0.3s; }
.btn-primary { background: linear-gradient(135deg, #e74c3c, #c0392b); color: #fff; }
.btn-primary:hover { transform: translateY(-2px); }
.btn-secondary { background: linear-gradient(135deg, #3498db, #2980b9); color: #fff; }
.btn-success { background: linear-gradient(135deg, #27ae60, #229954); color: #fff; }
.table-container { overflow-x: auto; }
.data-table { width: 100%; border-collapse: collapse; }
.data-table th, .data-table td { padding: 12px; text-align: left; border-bottom: 1px solid rgba(255,255,255,0.1); }
.data-table th { background: rgba(0,0,0,0.3); color: #f39c12; font-weight: bold; }
.data-table tr:hover { background: rgba(255,255,255,0.05); }
.status-badge { display: inline-block; padding: 4px 12px; border-radius: 12px; font-size: 12px; font-weight: bold; }
.status-badge.playing { background: #27ae60; color: #fff; }
.status-badge.lobby { background: #f39c12; color: #1a1a2e; }
.status-badge.meeting { background: #3498db; color: #fff; }
.btn-small { padding: 6px 12px; font-size: 11px; }
.games-list { display: grid; gap: 15px; }
.game-card { background: rgba(255,255,255,0.05); border-radius: 10px; padding: 20px; }
.game-card.clickable { cursor: pointer; transition: all 0.2s; }
.game-card.clickable:hover { background: rgba(255,255,255,0.1); transform: translateY(-2px); }
.game-card.selected { border: 2px solid #3498db; background: rgba(52, 152, 219, 0.1); }
.console-hint { margin: 0; font-size: 12px; color: #888; }
.game-header { display: flex; justify-content: space-between; align-items: center; margin-bottom: 15px; }
.game-header h3 { color: #2ecc71; margin: 0; }
.game-details p { margin: 5px 0; }
.game-details strong { color: #888; }
.event-list { display: flex; flex-direction: column; gap: 10px; max-height: 500px; overflow-y: auto; }
.event-item { padding: 12px; background: rgba(0,0,0,0.2); border-radius: 8px; display: flex; justify-content: space-between; align-items: center; }
.event-item .time { color: #888; font-size: 12px; }
.event-item .type { color: #3498db; font-weight: bold; }
.event-item .message { flex: 1; margin-left: 20px; }
.event-item.error .type { color: #e74c3c; }
.event-item.warning .type { color: #f39c12; }
.event-item.info .type { color: #3498db; }
.event-item.success .type { color: #2ecc71; }
.loading { text-align: center; padding: 20px; color: #888; }
.error { text-align: center; padding: 20px; color: #e74c3c; }
.empty { text-align: center; padding: 40px; color: #555; }
.errors-list { display: flex; flex-direction: column; gap: 16px; grid-column: 1 / -1; }
.error-card { background: rgba(231, 76, 60, 0.1); border: 1px solid rgba(231, 76, 60, 0.3); border-radius: 8px; padding: 16px; }
.error-card.error-0 { border-color: rgba(231, 76, 60, 0.5); }
.error-card.error-1 { border-color: rgba(243, 156, 18, 0.5); }
.error-header { display: flex; gap: 16px; align-items: center; margin-bottom: 12px; padding-bottom: 12px; border-bottom: 1px solid rgba(255,255,255,0.1); }
.error-badge { padding: 4px 8px; border-radius: 4px; font-size: 10px; font-weight: bold; background: #e74c3c; }
.error-time { color: #888; font-size: 12px; }
.error-message { color: #f39c12; font-weight: bold; }
.error-stack { margin: 12px 0 0 0; padding: 12px; background: rgba(0,0,0,0.3); border-radius: 4px; font-size: 11px; color: #e74c3c; white-space: pre-wrap; font-family: monospace; overflow-x: auto; }

/* Console styles */
.section-header { margin-bottom: 20px; }
.section-header h2 { margin: 0 0 10px 0; }
.console-container { display: flex; flex-direction: column; gap: 10px; height: 600px; }
.console-output { flex: 1; background: rgba(0,0,0,0.5); border-radius: 10px; padding: 15px; overflow-y: auto; font-family: monospace; font-size: 13px; }
.console-line { padding: 8px; border-radius: 4px; margin-bottom: 5px; color: #e0e0e0; }
.console-line.system { color: #888; font-style: italic; }
.console-line.user { color: #f39c12; }
.console-line.response { color: #2ecc71; }
.console-line.error { color: #e74c3c; }
.console-input-row { display: flex; gap: 10px; }
.console-input { flex: 1; padding: 12px 16px; border: 2px solid rgba(155,89,182,0.3); background: rgba(255,255,255,0.05); border-radius: 8px; color: #e0e0e0; font-family: monospace; font-size: 13px; }
.console-input:focus { outline: none; border-color: #9b59b6; }";

    public static string JavaScript => @"const API_BASE = window.location.origin;
let connectionStatus = 'connecting';
let updateInterval = null;
let lobbyWs = null;

function updateConnectionStatus(status) {
  connectionStatus = status;
  const indicator = document.querySelector('.status-indicator');
  const text = document.querySelector('.status-text');
  if (status === 'connected') {
    indicator.className = 'status-indicator connected';
    text.textContent = 'Connected';
    text.style.color = '#27ae60';
  } else {
    indicator.className = 'status-indicator';
    text.textContent = 'Connecting...';
    text.style.color = '#e74c3c';
  }
}

async function fetchJson(url) {
  const response = await fetch(url);
  if (!response.ok) throw new Error(`HTTP ${response.status}`);
  return await response.json();
}

async function updateDashboard() {
  try {
    const data = await fetchJson(`${API_BASE}/api/status`);
    document.getElementById('uptime').textContent = data.uptime;
    document.getElementById('tick-rate').textContent = `${data.tickRate} Hz`;
    document.getElementById('packets-sec').textContent = data.packetsPerSecond;
    document.getElementById('total-packets').textContent = data.totalPackets;
    
    await updateRecentActivity();
    updateConnectionStatus('connected');
  } catch (error) {
    console.error('Dashboard update failed:', error);
    updateConnectionStatus('disconnected');
  }
}

async function updateRecentActivity() {
  try {
    const data = await fetchJson(`${API_BASE}/api/events`);
    const container = document.getElementById('recent-activity');
    
    if (data.events.length === 0) {
      container.innerHTML = '<div class=""empty"">No recent events</div>';
      return;
    }
    
    container.innerHTML = data.events.slice(0, 10).map(event => `
      <div class=""activity-item"">
        <div>
          <span class=""event"">${event.type}</span>
          <p style=""margin: 5px 0 0 0"">${event.message}</p>
        </div>
        <span class=""time"">${new Date(event.timestamp).toLocaleTimeString()}</span>
      </div>
    `).join('');
  } catch (error) {
    console.error('Activity update failed:', error);
  }
}

async function updateLobbies() {
  try {
    const data = await fetchJson(`${API_BASE}/api/lobbies`);
    const container = document.getElementById('games-list');
    
    if (data.lobbies.length === 0) {
      container.innerHTML = '<div class=""empty"">No active lobbies</div>';
      return;
    }
    
    container.innerHTML = data.lobbies.map(lobby => `
      <div class=""game-card clickable"" data-lobby-id=""${lobby.lobbyId}"" onclick=""selectLobby('${lobby.lobbyId}')"">
        <div class=""game-header"">
          <h3>Lobby: ${lobby.lobbyId}</h3>
          <span class=""status-badge ${lobby.status.toLowerCase()}"">${lobby.status}</span>
        </div>
        <div class=""game-details"">
          <p><strong>Players:</strong> ${lobby.playerCount} / ${lobby.maxPlayers}</p>
          <p><strong>Map:</strong> ${lobby.mapId || 'N/A'}</p>
          <p><strong>Host:</strong> ${lobby.hostSessionId}</p>
        </div>
      </div>
    `).join('');
  } catch (error) {
    console.error('Lobbies update failed:', error);
  }
}

async function updateSessions() {
  try {
    const data = await fetchJson(`${API_BASE}/api/sessions`);
    const container = document.getElementById('players-list');
    
    if (data.sessions.length === 0) {
      container.innerHTML = '<tr><td colspan=""5"" class=""empty"">No active sessions</td></tr>';
      return;
    }
    
    container.innerHTML = data.sessions.map(session => `
      <tr>
        <td>${session.sessionId}</td>
        <td>${(session.username || 'Anonymous').replace(/</g, '&lt;')}</td>
        <td>${session.lobbyId || 'N/A'}</td>
        <td>${new Date(session.createdAt).toLocaleString()}</td>
        <td><span class=""status-badge ${session.isConnected ? 'playing' : 'lobby'}"">${session.isConnected ? 'Connected' : 'Disconnected'}</span></td>
      </tr>
    `).join('');
  } catch (error) {
    console.error('Sessions update failed:', error);
  }
}

async function updateEvents() {
  try {
    const data = await fetchJson(`${API_BASE}/api/events`);
    const container = document.getElementById('event-list');
    
    if (data.events.length === 0) {
      container.innerHTML = '<div class=""empty"">No events</div>';
      return;
    }
    
    container.innerHTML = data.events.map(event => `
      <div class=""event-item ${event.type.toLowerCase()}"">
        <span class=""time"">${new Date(event.timestamp).toLocaleTimeString()}</span>
        <span class=""type"">${event.type}</span>
        <span class=""message"">${event.message}</span>
      </div>
    `).join('');
  } catch (error) {
    console.error('Events update failed:', error);
  }
}

async function updateAllViews() {
  await updateDashboard();
  await Promise.all([
    updateLobbies(),
    updateSessions(),
    updateEvents()
  ]);
}

// Navigation handling
document.querySelectorAll('.nav-btn').forEach(btn => {
  btn.addEventListener('click', () => {
    document.querySelectorAll('.nav-btn').forEach(b => b.classList.remove('active'));
    document.querySelectorAll('.view').forEach(v => v.classList.remove('active'));
    btn.classList.add('active');
    document.getElementById(`${btn.dataset.view}-view`).classList.add('active');
    
    // Refresh data for the selected view
    switch(btn.dataset.view) {
      case 'dashboard':
        updateDashboard();
        break;
      case 'players':
        updateSessions();
        break;
      case 'games':
        updateLobbies();
        break;
      case 'events':
        updateEvents();
        break;
    }
  });
});

// Start auto-refresh
updateAllViews();
updateInterval = setInterval(updateAllViews, 3000);

// Cleanup on page unload
window.addEventListener('beforeunload', () => {
  if (updateInterval) return clearInterval(updateInterval);
});

// Console functionality
let selectedLobbyId = null;
let commandHistory = [];

function addConsoleLine(text, type = 'response') {
  const output = document.getElementById('console-output');
  const line = document.createElement('div');
  line.className = `console-line ${type}`;
  line.innerHTML = `[${new Date().toLocaleTimeString()}] ${text.replace(/</g, '&lt;')}`;
  output.appendChild(line);
  while (output.children.length > 200) output.removeChild(output.firstChild);
  output.scrollTop = output.scrollHeight;
}

function selectLobby(lobbyId) {
  selectedLobbyId = lobbyId;
  document.querySelectorAll('.game-card').forEach(card => card.classList.remove('selected'));
  const card = document.querySelector(`.game-card[data-lobby-id=""${lobbyId}""]`);
  if (card) card.classList.add('selected');
  addConsoleLine(`--- Selected lobby: ${lobbyId} ---`, 'system');
  document.querySelector('.nav-btn[data-view=""console""]').classList.add('active');
  document.querySelectorAll('.nav-btn').forEach(b => { if (b.dataset.view !== 'console') b.classList.remove('active'); });
  document.querySelectorAll('.view').forEach(v => v.classList.remove('active'));
  document.getElementById('console-view').classList.add('active');
  if (connectionStatus === 'connected') connectLobbyWebSocket(lobbyId);
}

function connectLobbyWebSocket(lobbyId) {
  if (lobbyWs) lobbyWs.close();
  const sessionId = `admin-${Date.now()}`;
  lobbyWs = new WebSocket(`ws://${window.location.host}/ws/lobby?lobbyId=${lobbyId}&sessionId=${sessionId}`);
  lobbyWs.onopen = () => addConsoleLine(`Connected to lobby ${lobbyId}`, 'system');
  lobbyWs.onmessage = (event) => {
    try {
      const data = JSON.parse(event.data);
      if (data.type === 'LobbyState' || data.type === 'LobbyUpdate') {
        document.getElementById('lobby-details').innerHTML = `<p><strong>ID:</strong> ${data.lobby.lobbyId}</p><p><strong>Players:</strong> ${data.lobby.playerCount}/${data.lobby.maxPlayers}</p><p><strong>Status:</strong> ${data.lobby.status}</p>`;
      }
    } catch (e) { console.error('Error parsing message:', e); }
  };
  lobbyWs.onerror = () => addConsoleLine('WebSocket error', 'error');
  lobbyWs.onclose = () => addConsoleLine(`Lobby ${lobbyId} closed`, 'system');
}

function executeCommand() {
  const input = document.getElementById('console-input');
  const command = input.value.trim();
  if (!command) return;
  addConsoleLine(`> ${command}`, 'user');
  input.value = '';
  if (selectedLobbyId) sendCommand(command);
  else addConsoleLine('No lobby selected. Click a lobby in the Games tab first.', 'error');
}

function sendCommand(command) {
  const url = new URL(`${API_BASE}/api/console/${command.split(' ')[0] === 'list' ? 'sessions' : 'execute'}`);
  url.searchParams.set('lobbyId', selectedLobbyId);
  url.searchParams.set('sessionId', 'admin-console');
  url.searchParams.set('command', command);
  fetch(url)
    .then(response => response.json())
    .then(data => {
      if (data.success) addConsoleLine(data.message || data.response || 'Command executed', 'response');
      else addConsoleLine(data.message || data.error || 'Command failed', 'error');
    })
    .catch(error => addConsoleLine(`Error: ${error.message}`, 'error'));
}

document.getElementById('console-execute').addEventListener('click', executeCommand);
document.getElementById('console-input').addEventListener('keypress', (e) => { if (e.key === 'Enter') executeCommand(); });
document.getElementById('console-clear').addEventListener('click', () => {
  document.getElementById('console-output').innerHTML = '<div class=""console-line system"">Console cleared</div>';
});
";
}
