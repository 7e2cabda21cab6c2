// The D-pad and soft keys on Cloud Phone: the arrows move focus between what can be chosen, Enter
// chooses, the left soft key arrives as the Escape key and the right one as a 'back' event on window.

export interface KeypadOptions {
  /** Where focus moves now: the page, or an open menu. */
  root: () => HTMLElement
  /** The left soft key. */
  onMenu?: () => void
  /** The right soft key: true when it was handled, so the widget isn't left. */
  onBack?: () => boolean
}

const choosable = 'button, a[href], input, select, textarea, [tabindex]:not([tabindex="-1"])'

function move(root: HTMLElement, step: number): void {
  const list = Array.from(root.querySelectorAll<HTMLElement>(choosable)).filter(e => !e.hasAttribute('disabled'))
  if (list.length === 0) return
  const at = list.indexOf(document.activeElement as HTMLElement)
  const next = at < 0 ? 0 : (at + step + list.length) % list.length
  list[next].focus()
  list[next].scrollIntoView({ block: 'nearest' })
}

/** Focuses the first thing to choose in root, unless focus is already in it. */
export function focusFirst(root: HTMLElement): void {
  move(root, 0)
}

/** Starts the keypad; the function it returns stops it. */
export function keypad(options: KeypadOptions): () => void {
  const keydown = (event: KeyboardEvent) => {
    if (event.key === 'ArrowDown') move(options.root(), 1)
    else if (event.key === 'ArrowUp') move(options.root(), -1)
    else if (event.key === 'Escape' && options.onMenu) options.onMenu()
    else return
    event.preventDefault()
  }
  const back = (event: Event) => {
    if (options.onBack?.()) event.preventDefault()
  }
  document.addEventListener('keydown', keydown)
  window.addEventListener('back', back)
  move(options.root(), 0)
  return () => {
    document.removeEventListener('keydown', keydown)
    window.removeEventListener('back', back)
  }
}
