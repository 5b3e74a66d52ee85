// ExampleJsInterop.Prompt: asks the user for a line of text; the answer (null when cancelled) goes back to .NET.
export function showPrompt(message) {
    return prompt(message);
}
