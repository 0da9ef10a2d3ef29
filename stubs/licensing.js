// Stand-in for the maker's licensing server, which is not to be had here. It always refuses:
// every request gets Status false with a message, and nothing makes it pass.
const http = require('http');

const port = Number(process.env.LICENSING_PORT || 7072);

http.createServer((request, response) => {
  response.writeHead(200, { 'Content-Type': 'application/json' });
  response.end(JSON.stringify({ Status: false, Message: 'Licence refused: the licensing server stand-in verifies no licence.' }));
}).listen(port, '127.0.0.1', () => console.log(`licensing stand-in on http://127.0.0.1:${port}/api/`));
