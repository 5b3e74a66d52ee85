// Globals of the client app called through JS interop; the host page loads this file.

// getSiteLoadTime (MainLayout's start-up time): milliseconds since the page began to load.
window.getSiteLoadTime = () => performance.now();

// aiChatWindow.initialize (AiChatApp, the AI chat in its own window): gives the window its title and lets
// the chat's element (the selector), when the page has one, fill the window.
window.aiChatWindow = {
    initialize(title, selector) {
        document.title = title;
        const element = document.querySelector(selector);
        if (element) {
            element.style.height = '100vh';
        }
    }
};
