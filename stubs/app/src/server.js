// Stand-in for the Node.js web app that the installer ships: answers on the installer's port.
const http = require("http");
http.createServer((req, res) => {
    res.end("Stand-in app is running\n");
}).listen(4204, () => console.log("Listening on http://localhost:4204"));
